/*
 * Window-border choices for a launch: normal, or without a border.
 */
using Solsarix.Network.Booster.Client.Utils;

namespace Solsarix.Network.Booster.Client.Models;

public enum LaunchBorder
{
    Normal,
    NoBorder
}
