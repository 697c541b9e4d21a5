/*
 * Registers the event handler and the kernel host as singletons, with each interface resolving to
 * the concrete singleton. As a result, WinsockKernelNativeHost receives the same
 * PBWskNativeHostEventHandler that other consumers get.
 */
using Microsoft.Extensions.DependencyInjection;
using Solsarix.Network.Booster.Shared;

namespace Solsarix.Network.Booster.WSK.Managed;

/// <summary>
/// DI 容器扩展方法
/// </summary>
public static class WinsockKernelNativeHostExtensions
{
    /// <summary>
    /// 添加 Winsock Kernel Native Host 服务到 DI 容器
    /// </summary>
    public static IServiceCollection AddWinsockKernelNativeHost(this IServiceCollection services)
    {
        services.AddSingleton<PBWskNativeHostEventHandler>();
        // A factory is used so the interface resolves to the same instance rather than creating a
        // second handler.
        services.AddSingleton<IWskNativeHostEventHandler>(sp =>
            sp.GetRequiredService<PBWskNativeHostEventHandler>()
        );
        services.AddSingleton<WinsockKernelNativeHost>();
        // IWinsockKernel and WinsockKernelNativeHost share one instance.
        services.AddSingleton<IWinsockKernel>(sp => sp.GetRequiredService<WinsockKernelNativeHost>());
        return services;
    }
}
