// Stand-in for WPF's PresentationFramework, which does not run on Linux. It holds only the
// member that Core.Init reads (the primary screen's size, to clamp the saved window size),
// so that Core runs under the tests. It is not part of the program.
namespace System.Windows
{
    public static class SystemParameters
    {
        public static double PrimaryScreenWidth => 1920;
        public static double PrimaryScreenHeight => 1080;
    }
}
