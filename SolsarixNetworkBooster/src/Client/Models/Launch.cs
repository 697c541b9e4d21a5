/*
 * Launch settings read by Newtonsoft.Json, with each property mapped to a camelCase key. Width,
 * Height and LangtuPort read 0 when their key is absent, and the string properties stay null.
 */
using Newtonsoft.Json;

namespace Solsarix.Network.Booster.Client.Models;

public class Launch
{
    [JsonProperty("host")]
    public string? Host { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("changePasswordUrl")]
    public string? ChangePasswordUrl { get; set; }

    [JsonProperty("latestInstallerName")]
    public string? LatestInstallerName { get; set; }

    [JsonProperty("border")]
    public LaunchBorder Border { get; set; }

    [JsonProperty("width")]
    public int Width { get; set; }

    [JsonProperty("height")]
    public int Height { get; set; }

    [JsonProperty("shell")]
    public string? Shell { get; set; }

    [JsonProperty("wire")]
    public string? Wire { get; set; }

    [JsonProperty("langtuPort")]
    public int LangtuPort { get; set; }
}
