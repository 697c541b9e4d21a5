/*
 * Loads the boost rules from a JSON file once, when the singleton is first resolved, and does not
 * reload them afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Solsarix.Network.Booster.Client.Models;

namespace Solsarix.Network.Booster.Client.Booster
{
    public class JsonFileRulesManager : IRulesManager
    {
        public List<BoostRule> CurrentRules { get; set; } = [];

        public JsonFileRulesManager(string path)
        {
            // The file is read synchronously, so a missing file or invalid JSON throws here. The !
            // only silences the nullable warning, and JSON null yields a null list.
            CurrentRules = JsonConvert.DeserializeObject<List<BoostRule>>(File.ReadAllText(path))!;
        }
    }

    public static class RulesManagerExtensions
    {
        public static IServiceCollection AddJsonRulesManager(this IServiceCollection services, string path)
        {
            return services.AddSingleton<IRulesManager>(x =>
            {
                return new JsonFileRulesManager(path);
            });
        }
    }
}
