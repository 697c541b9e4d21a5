/*
 * Reports the machine's architecture as one of four enum values. On a 64-bit OS it reads the
 * runtime's OS architecture first. Otherwise, or when that value is none of the three known ones,
 * it asks IsWow64Process2 for the native machine type. If that call throws, the result is guessed
 * from OS bitness alone.
 */
using System.Runtime.InteropServices;

namespace Solsarix.Network.Booster.WSK.Managed
{
    public static class PlatformUtils
    {
        public enum Architecture
        {
            Unknown,
            x86,
            x64,
            ARM64,
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll")]
        private static extern bool IsWow64Process2(
            nint hProcess,
            out ushort pProcessMachine,
            out ushort pNativeMachine
        );

        /// <summary>
        /// On a 64-bit OS the OS architecture is the machine's, also for a 32-bit or emulated
        /// process.
        /// </summary>
        public static Architecture GetSystemArchitecture()
        {
            // This branch returns only when OSArchitecture is X64, Arm64 or X86; any other value
            // falls through to the native query below.
            if (Environment.Is64BitOperatingSystem)
            {
                if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64)
                    return Architecture.x64;
                if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
                    return Architecture.ARM64;
                if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X86)
                    return Architecture.x86;
            }
            try
            {
                // Only the native-machine output is used; the process-machine value is discarded.
                if (IsWow64Process2(GetCurrentProcess(), out _, out ushort nativeMachine))
                {
                    // Each of the three listed machine values maps to one enum member, and any
                    // other value gives Unknown.
                    switch (nativeMachine)
                    {
                        case 0x8664:
                            return Architecture.x64;
                        case 0x014c:
                            return Architecture.x86;
                        case 0xAA64:
                            return Architecture.ARM64;
                        default:
                            return Architecture.Unknown;
                    }
                }
            }
            catch
            {
                // Any exception from the native call, such as a missing entry point, gives x64 on
                // a 64-bit OS and x86 otherwise.
                return Environment.Is64BitOperatingSystem ? Architecture.x64 : Architecture.x86;
            }
            // Reached when IsWow64Process2 returns false.
            return Architecture.Unknown;
        }
    }
}
