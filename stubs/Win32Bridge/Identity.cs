// Stand-in for the Windows identity bridge: names the current OS user in the form of a SID.
using System.Runtime.InteropServices;

namespace Win32Bridge
{
    public class Identity
    {
        [DllImport("libc")]
        private static extern uint getuid();

        public string GetCurrentUserSidString()
        {
            return "S-1-22-1-" + getuid();
        }
    }
}
