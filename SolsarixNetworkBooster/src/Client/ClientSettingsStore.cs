/*
 * Keeps one process-wide ClientSettings in Current. Load fills it from a JSON file, and Update
 * rewrites the whole file after each change. Load should run before any Update; otherwise the
 * first save overwrites the file with defaults plus that one change.
 */
using System.IO;
using Newtonsoft.Json;

namespace Solsarix.Network.Booster.Client
{
    public static class ClientSettingsStore
    {
        static readonly object gate = new object();
        public static ClientSettings Current { get; private set; } = new ClientSettings();

        // %AppData%\<产品名>\client-settings.json。
        public static string FilePath => Path.Combine(
                   System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                   Program.LaunchSettings.Title, "client-settings.json");

        // 读取设置文件到 Current。
        public static void Load()
        {
            try
            {
                // A missing file leaves Current as it was, which starts as the defaults.
                if (!File.Exists(FilePath)) return;
                var loaded = JsonConvert.DeserializeObject<ClientSettings>(File.ReadAllText(FilePath));
                // A file holding JSON null deserializes to null and is ignored, keeping the
                // current object.
                if (loaded != null) Current = loaded;
            }
            catch { } // 损坏或字段缺失：保留默认值
        }

        // 改一个开关并立即落盘。
        public static void Update(System.Action<ClientSettings> change)
        {
            lock (gate)
            {
                change(Current);
                // WriteAllText does not create folders, so the folder is made first; a failed
                // write propagates after the in-memory change has already been applied.
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Current));
            }
        }
    }
}
