using System.Runtime.InteropServices;

namespace Solsarix.Network.Booster.WFP.Managed;

/// <summary>
/// Platform utilities for Windows architecture detection
/// </summary>
public static class PlatformUtils
{
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string moduleName);

    [DllImport("kernel32.dll")]
    private static extern bool IsWow64Process2(IntPtr hProcess, out ushort pProcessMachine, out ushort pNativeMachine);

    /// <summary>
    /// Windows architecture enum
    /// </summary>
    public enum Architecture
    {
        Unknown = 0,
        x86 = 1,
        x64 = 2,
        ARM64 = 3
    }

    /// <summary>
    /// Get system architecture using Windows API
    /// </summary>
    public static Architecture GetSystemArchitecture()
    {
        // First, try using RuntimeInformation; OSArchitecture is the machine's, also for a 32-bit
        // or emulated process
        if (Environment.Is64BitOperatingSystem)
        {
            if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
                return Architecture.ARM64;
            if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64)
                return Architecture.x64;
            if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X86)
                return Architecture.x86;
        }

        // Second, try to use WOW64 API to get actual system architecture
        try
        {
            if (IsWow64Process2(GetCurrentProcess(), out _, out ushort nativeMachine))
            {
                return nativeMachine switch
                {
                    0x8664 => Architecture.x64,   // IMAGE_FILE_MACHINE_AMD64
                    0x014C => Architecture.x86,   // IMAGE_FILE_MACHINE_I386
                    0xAA64 => Architecture.ARM64, // IMAGE_FILE_MACHINE_ARM64
                    _ => Architecture.Unknown
                };
            }
        }
        catch
        {
            // Fallback to .NET version for quick detection
            return Environment.Is64BitOperatingSystem ? Architecture.x64 : Architecture.x86;
        }

        return Architecture.Unknown;
    }
}
