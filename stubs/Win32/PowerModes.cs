// Stand-in for Microsoft.Win32.SystemEvents, whose package throws off Windows.
namespace Microsoft.Win32
{
    public enum PowerModes
    {
        Resume = 1,
        StatusChange = 2,
        Suspend = 3
    }
}
