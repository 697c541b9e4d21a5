// Stand-in for the DarkNet package (not served by NuGet here). It holds only what the client
// calls: DarkNet.Instance.SetWindowThemeForms(form, Theme.Dark) gives that window a dark title
// bar through DwmSetWindowAttribute.
using System.Runtime.InteropServices;

namespace Dark.Net;

public enum Theme
{
    Dark
}

public class DarkNet
{
    // DWMWA_USE_IMMERSIVE_DARK_MODE (Windows 10 20H1 and later).
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    public static DarkNet Instance { get; } = new();

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Applies the theme to the form's title bar now if its window exists, and again whenever the
    /// window is (re)created.
    /// </summary>
    public void SetWindowThemeForms(Form form, Theme theme)
    {
        int useDark = theme == Theme.Dark ? 1 : 0;
        if (form.IsHandleCreated)
            DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));
        form.HandleCreated += (_, _) =>
            DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));
    }
}
