using System.Windows.Forms;

namespace SyvaRix.SetupUi
{
    internal enum ScreenId { Ready, Working, Done, Failed }
    /// <summary>
    /// Values for the clickable areas, with None meaning no area was hit.
    /// </summary>
    internal enum Hit
    {
        None, Min, Close, Install, Browse, Auto, Pin,
        Agree, Agreement, Privacy, Child, Done
    }
}
