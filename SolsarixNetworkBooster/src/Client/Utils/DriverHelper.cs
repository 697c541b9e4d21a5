/*
 * Lists kernel drivers through WMI and removes a driver's service entry through the Windows
 * service control manager. ListDrivers queries Win32_SystemDriver, normalizes each path and
 * returns the rows sorted by name, swallowing both query and per-row errors. UninstallDriver first
 * tries to stop the driver through ServiceController and ignores any failure there. It then opens
 * the service by P/Invoke and deletes it, treating a missing or already marked service as success
 * and throwing Win32Exception in any other case.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.ServiceProcess;
using System.Linq;

namespace Solsarix.Network.Booster.Client.Utils;

/// <summary>
/// One row returned by ListDrivers; Path and Status are empty strings when WMI gives no value.
/// </summary>
public class KernelDriver
{
    public string Name { get; set; }
    public string Path { get; set; }
    public string Status { get; set; }
}

public static class DriverHelper
{
    private const int SERVICE_QUERY_STATUS     = 0x0004;
    private const int SERVICE_STOP             = 0x0020;
    /// <summary>
    /// Full access masks for the service and for the manager; opening with them needs administrator
    /// rights, which is why OpenSCManager fails without elevation.
    /// </summary>
    private const int SERVICE_ALL_ACCESS       = 0xF01FF;
    private const int SC_MANAGER_ALL_ACCESS    = 0xF003F;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, int dwAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr hService);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr hSCObject);

    /// <summary>
    /// 列出所有可用的内核驱动程序（SERVICE_DRIVER）。
    /// 查询不到时返回空枚举（或部分信息缺失），不抛异常。
    /// </summary>
    public static IEnumerable<KernelDriver> ListDrivers()
    {
        var result = new List<KernelDriver>();
        try
        {
            // The WQL query selects only the three properties read below, and each row is indexed
            // by property name.
            using var searcher = new ManagementObjectSearcher("SELECT Name, PathName, State FROM Win32_SystemDriver");
            using var collection = searcher.Get();
            foreach (ManagementObject mo in collection)
            {
                try
                {
                    var name = mo["Name"] as string;
                    if (string.IsNullOrEmpty(name))
                        continue;
                    var pathObj = mo["PathName"];
                    var stateObj = mo["State"];
                    // Missing values and values that are not strings become empty strings.
                    string path = pathObj as string ?? string.Empty;
                    string status = stateObj as string ?? string.Empty;

                    // 部分系统中 PathName 以引号包裹或包含环境变量
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                                // For example, a quoted "%SystemRoot%\drivers\a.sys" loses its
                                // quotes, and the variable is then replaced by its value.
                                path = path.Trim().Trim('"');
                        try { path = Environment.ExpandEnvironmentVariables(path); } catch { }
                    }

                    result.Add(new KernelDriver { Name = name, Path = path, Status = status });
                }
                catch
                {
                    // 跳过单个项的解析错误
                }
            }
        }
        catch
        {
            // WMI 查询失败时返回当前已构建的（可能为空）结果
        }

        // Sorts by Name with the default string comparer and returns a concrete list, including
        // after a failed query.
        return result.OrderBy(d => d.Name).ToList();
    }

    /// <summary>
    /// 通过服务控制管理器停止并删除指定的内核驱动服务条目。
    /// 需要管理员权限，调用方应负责处理返回的 <see cref="Win32Exception"/>。
    /// </summary>
    public static void UninstallDriver(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName))
            throw new ArgumentException("driverName 不能为空。", nameof(driverName));

        // 先尝试停止（仅当服务存在且可停止时），忽略停止失败以继续删除
        TryStop(driverName);

        // 删除服务条目（通过 P/Invoke）
        TryDelete(driverName);
    }

    private static void TryStop(string driverName)
    {
        try
        {
            // ServiceController resolves the name lazily, so reading Status on a missing service
            // throws InvalidOperationException, which is caught below.
            using var sc = new ServiceController(driverName);
            if (sc.Status == ServiceControllerStatus.Stopped || !sc.CanStop)
                return;

            sc.Stop();
            // Waits up to 15 seconds; a timeout throws System.ServiceProcess.TimeoutException, and
            // the general catch swallows it so that deletion still runs.
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
        }
        catch (InvalidOperationException ex) when (IsMissingService(ex))
        {
            // 服务可能已经不存在；继续后续删除操作
        }
        catch
        {
            // 其它错误忽略，交由删除逻辑处理
        }
    }

    private static void TryDelete(string driverName)
    {
        IntPtr hSCM = IntPtr.Zero;
        IntPtr hService = IntPtr.Zero;
        try
        {
            // Null machine and database names select the local machine's active services database.
            hSCM = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCM == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "打开服务控制管理器失败。请确保以管理员身份运行。");

            hService = OpenService(hSCM, driverName, SERVICE_ALL_ACCESS);
            if (hService == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                if (err == 1060) // ERROR_SERVICE_DOES_NOT_EXIST
                    return; // 已不存在，视为成功
                throw new Win32Exception(err, $"打开服务 '{driverName}' 失败。");
            }

            // DeleteService only marks the service for deletion; the entry goes away once every
            // handle to it, including the ones closed below, is released.
            if (!DeleteService(hService))
            {
                int err = Marshal.GetLastWin32Error();
                if (err == 1060 || err == 1072) // 不存在或已标记删除
                    return; // 视为成功
                throw new Win32Exception(err, $"删除服务 '{driverName}' 失败。");
            }
        }
        finally
        {
            // The handles close in reverse order of opening, on every path, including early
            // returns and throws.
            if (hService != IntPtr.Zero) CloseServiceHandle(hService);
            if (hSCM != IntPtr.Zero) CloseServiceHandle(hSCM);
        }
    }

    /// <summary>
    /// Walks the InnerException chain because ServiceController wraps the native 1060 error inside
    /// an InvalidOperationException.
    /// </summary>
    private static bool IsMissingService(Exception ex)
    {
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is Win32Exception w && w.NativeErrorCode == 1060) // ERROR_SERVICE_DOES_NOT_EXIST
                return true;
        }
        return false;
    }
}
