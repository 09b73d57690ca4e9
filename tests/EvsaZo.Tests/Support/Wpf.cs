// Test-side stand-in: MvpVotingService.cs and DriverNotesService.cs name WPF only to reach the UI
// dispatcher (Application.Current?.Dispatcher). Here there is no application, so Current is null
// and they raise their events on the calling thread, as they do before the UI starts.
namespace System.Windows
{
    public class Application
    {
        public static Application? Current => null;
        public Threading.Dispatcher Dispatcher { get; } = new();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public bool CheckAccess() => true;
        public void BeginInvoke(Delegate method) => method.DynamicInvoke();
    }
}
