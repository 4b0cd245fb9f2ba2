using System;

namespace InstInterface.Requirements
{
    public partial class RedistributableRequirement
    {
        private static partial class NativeMethods
        {
            /// <summary>
            /// A 64-bit process runs only on a 64-bit system; a 32-bit one asks whether it runs
            /// under WOW64, where kernel32 has IsWow64Process.
            /// </summary>
            internal static bool Is64BitOperatingSystem()
            {
                if (IntPtr.Size == 8)
                {
                    return true;
                }
                IntPtr kernel = GetModuleHandle("kernel32.dll");
                if (kernel == IntPtr.Zero || GetProcAddress(kernel, "IsWow64Process") == IntPtr.Zero)
                {
                    return false;
                }
                bool isWow64;
                return IsWow64Process(GetCurrentProcess(), out isWow64) && isWow64;
            }
        }
    }
}
