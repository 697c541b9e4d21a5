/*
 * Registers RuleSelector as a singleton in the dependency-injection container, so every resolution
 * shares one instance, and returns the collection so further registrations can be chained.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.Shared;
using Solsarix.Network.Booster.Client;

namespace Solsarix.Network.Booster.Client.Booster;

public static class RuleSelectorExtensions
{
    public static IServiceCollection AddRuleSelector(this IServiceCollection services)
    {
        return services.AddSingleton<RuleSelector>();
    }
}
