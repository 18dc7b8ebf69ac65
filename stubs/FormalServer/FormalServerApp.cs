// Stand-in for the management server ("formal server"): not the real server. It keeps devices,
// accounts and policies in memory and answers the device API from that state.
namespace FormalServer;

public static class FormalServerApp
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        return app;
    }
}
