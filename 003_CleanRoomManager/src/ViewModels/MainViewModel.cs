/*
 * Holds the status text shown to the user and raises PropertyChanged only when the value changes.
 */
namespace CleanRoom.Manager.ViewModels;

public sealed class MainViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private string _status = "未连接服务";
    public string Status
    {
        get => _status;
        set
        {
            // String == compares ordinally, so assigning identical text raises no event.
            if (_status == value) return;
            _status = value;
            PropertyChanged?.Invoke(this, new(nameof(Status)));
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
