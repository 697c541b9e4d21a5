/*
 * Registers NdisNativeHost as a singleton, so each service provider shares one host and one
 * helper.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Solsarix.Network.Booster.NDIS.Managed;

public static class NdisNativeHostExtensions
{
    public static IServiceCollection AddNdisNativeHost(this IServiceCollection services)
    {
        services.AddSingleton<NdisNativeHost>();
        return services;
    }
}
