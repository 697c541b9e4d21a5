/*
 * Binds IAuthenticator to StaticAuthenticator as a singleton, so any component that asks for an
 * authenticator gets the one fixed-token instance; returns the collection for chaining.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Solsarix.Network.Booster.Shared;
using Solsarix.Network.Booster.Client;

namespace Solsarix.Network.Booster.Client.Booster
{
    public static class StaticAuthenticatorExtensions
    {
        public static IServiceCollection AddStaticAuthenticator(this IServiceCollection services)
        {
            return services.AddSingleton<IAuthenticator, StaticAuthenticator>();
        }
    }
}
