// Plain stand-in for the management server; see FormalServerApp.cs.
await FormalServer.FormalServerApp.Build(args).RunAsync();
