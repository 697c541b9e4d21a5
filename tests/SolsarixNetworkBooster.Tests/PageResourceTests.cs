using System.IO.Compression;
using Xunit;

namespace Solsarix.Network.Booster.Tests;

public class PageResourceTests
{
    [Fact]
    public void Built_res_dll_answers_the_window_lookups()
    {
        // res.dll is a zip archive whose entry names use backslashes, so app/app.js is found as
        // app\app.js.
        using var zip = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, "res.dll"));
        foreach (var uri in new[] { "https://solsarix/app/index.html", "https://solsarix/orbit/index.html", "https://solsarix/app/app.js" })
        {
            // As Main.HandleRequest turns the request into an entry name.
            Assert.NotNull(zip.GetEntry(uri["https://solsarix/".Length..].Replace("/", "\\")));
        }
    }
}
