/*
 * Resolves an IP address to a lower-case country code by reading a MaxMind-format database file in
 * the IPDB folder, relative to the current directory. Each answer is cached per address in a
 * concurrent dictionary, so repeat lookups skip the database. The extension registers it as a
 * scoped IGeoProvider, so each DI scope gets its own reader and cache.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Solsarix.Network.Booster.Client.Geo;

public class GeoIpProvider : IGeoProvider, IDisposable
{
    private MaxMind.Db.Reader reader;

    private ConcurrentDictionary<IPAddress, string> cache = new();

    public GeoIpProvider()
    {
        reader = new(Path.Combine("IPDB", "dbip-country.mmdb"));
    }

    public string GetCountry(IPAddress ip)
    {
        return cache.GetOrAdd(ip, key => Seek(ip));
    }

    public string Seek(IPAddress address)
    {
        var info = reader.Find<Dictionary<string, object>>(address);
        // A null record (the address is not in the database) and a record without country_code
        // both yield null, and GetOrAdd caches that null like any other answer.
        if ((!info?.ContainsKey("country_code")) ?? true)
        {
            return null;
        }

        return info["country_code"].ToString().ToLowerInvariant();
    }

    // The scope that made this instance closes the database with it.
    public void Dispose() => reader.Dispose();
}

public static class GeoIpProviderExtensions
{
    public static IServiceCollection AddGeoIpProvider(this IServiceCollection services)
    {
        return services.AddScoped<IGeoProvider, GeoIpProvider>();
    }
}
