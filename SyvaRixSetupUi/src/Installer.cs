/*
 * Run copies every file under Source into Target, keeping each file's path relative to Source, and
 * updates Percent after each copy. After copying it can add a per-user Run registry value and a
 * desktop .url shortcut. It finishes by setting Screen to Done, or to Failed with Error filled in.
 * The public fields must be set before Run is called. Percent and Screen are volatile so that a
 * window on another thread can poll them.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SyvaRix.SetupUi
{
    /// <summary>
    /// Copies the booster's files into the install folder, then adds what was ticked. Run it on a
    /// background thread and read Percent and Screen from the window.
    /// </summary>
    internal sealed class Installer
    {
        public const string ProductName = "浪徒网游加速器";
        public const string ExeName = "SolsarixNetworkBooster.exe";

        public string Source;
        public string Target;
        public bool AutoStart;
        public bool DesktopShortcut;

        public volatile int Percent;
        /// <summary>Working until the installation ends in Done or Failed.</summary>
        public volatile ScreenId Screen = ScreenId.Working;
        public string Error;

        public string ExePath { get { return Path.Combine(Target, ExeName); } }

        public void Run()
        {
            try
            {
                var source = Path.GetFullPath(Source);
                var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    // Source is made absolute first, so each found file starts with it. For
                    // example, with C:\pkg, the file C:\pkg\drivers\a.sys becomes drivers\a.sys.
                    // Trimming the leading separator matters, because a path that still begins
                    // with "\" would make Path.Combine drop Target.
                    var dest = Path.Combine(Target, files[i].Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Copy(files[i], dest, true);
                    // Integer percent: after 3 of 8 files, 300 / 8 gives 37. With no files the
                    // loop never runs, so there is no division by zero.
                    Percent = (i + 1) * 100 / files.Length;
                }

                if (AutoStart)
                {
                    // 当前用户登录时启动
                    using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        run.SetValue(ProductName, "\"" + ExePath + "\"");
                }
                if (DesktopShortcut)
                {
                    var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    File.WriteAllText(Path.Combine(desktop, ProductName + ".url"),
                        "[InternetShortcut]\r\nURL=file:///" + ExePath.Replace('\\', '/') + "\r\nIconFile=" + ExePath + "\r\nIconIndex=0\r\n");
                }

                // Also covers an empty source folder, where the loop never set Percent.
                Percent = 100;
                Screen = ScreenId.Done;
            }
            catch (Exception ex)
            {
                // Any failure ends the run at that point; files already copied stay in Target.
                Error = ex.Message;
                Screen = ScreenId.Failed;
            }
        }
    }
}
