/*
 * Holds the boost rules only in memory, starting from an empty list, and registers this as the
 * singleton IRulesManager. Assigning a new list to CurrentRules also makes RuleSelector drop its
 * cache.
 */
using Microsoft.Extensions.DependencyInjection;
using Solsarix.Network.Booster.Client.Models;

namespace Solsarix.Network.Booster.Client.Booster
{
    public class MemoryRulesManager : IRulesManager
    {
        public List<BoostRule> CurrentRules { get; set; } = [];
    }

    public static class MemoryRulesManagerExtensions
    {
        public static IServiceCollection AddMemoryRulesManager(this IServiceCollection services)
        {
            return services.AddSingleton<IRulesManager>(x =>
            {
                return new MemoryRulesManager();
            });
        }
    }
}
