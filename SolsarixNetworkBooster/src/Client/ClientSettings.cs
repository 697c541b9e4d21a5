namespace Solsarix.Network.Booster.Client
{
    // 用户偏好（JSON）。老版本文件缺字段时，反序列化保留默认值，无需迁移逻辑。
    public class ClientSettings
    {
        public bool Hardware { get; set; } = true;   // 硬件加速（GPU）
        /// <summary>
        /// Only "ask", "tray" and "exit" are recognised; an unknown value should be read as "ask".
        /// </summary>
        public string CloseAction { get; set; } = "ask"; // ask=每次询问 tray=缩到后台 exit=退出
        public bool BlockWin { get; set; } = false;   // 游戏时屏蔽 Win 键
        /// <summary>
        /// "fast" is the default, so files saved before this field existed keep the old behaviour.
        /// </summary>
        public string Transfer { get; set; } = "fast"; // 传输模式 fast=原有默认 stable/lossless=用户选择的优化档
    }
}
