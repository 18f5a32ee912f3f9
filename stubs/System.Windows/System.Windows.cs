// Stand-in for the WPF types of PresentationFramework (not on this system). No WPF application runs here, so
// Application.Current stays null, and there is no screen, so the screen size is 0.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public static Application Current { get; }
    }

    public static class SystemParameters
    {
        public static double VirtualScreenWidth { get { return 0; } }
        public static double VirtualScreenHeight { get { return 0; } }
    }
}
