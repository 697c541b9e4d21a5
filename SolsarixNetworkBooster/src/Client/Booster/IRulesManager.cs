/*
 * Exposes the active list of boost rules, which callers can read and replace as a whole.
 */
using Microsoft.Extensions.Logging;
using Solsarix.Network.Booster.Client.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Solsarix.Network.Booster.Client.Booster;

public interface IRulesManager
{
    List<BoostRule> CurrentRules { get; set; }
}
