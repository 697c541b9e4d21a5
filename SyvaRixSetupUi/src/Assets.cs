/*
 * Loads four images embedded in the assembly into static bitmaps the first time the class is used.
 * A missing resource throws FileNotFoundException, which surfaces as a
 * TypeInitializationException.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace SyvaRix.SetupUi
{
    internal static class Assets
    {
        public static readonly Bitmap Ready = Load("bg-ready.png");
        public static readonly Bitmap Progress = Load("bg-progress.png");
        public static readonly Bitmap Done = Load("bg-done.png");
        public static readonly Bitmap Logo = Load("logo.png");

        static Bitmap Load(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException(name);
                using (var b = new Bitmap(s))
                {
                    // Copying into a new Bitmap detaches the result from the stream, which is
                    // disposed on return.
                    return new Bitmap(b);
                }
            }
        }
    }
}
