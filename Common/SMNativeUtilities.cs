using System.Runtime.InteropServices;

namespace SMNativeUtils
{
    public static class SMNativeUtilities
    {
        /// <summary>
        /// The error code the last native call left behind.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
