/*
 * A fixed-size modal dialog asks whether closing should hide the window to the tray or quit, and
 * whether to remember that choice. OK and Cancel set the dialog result, and the caller then reads
 * ToTray and Remember.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Solsarix.Network.Booster.Client
{
    // 关闭确认 + 记住选择。
    internal sealed class ClosePrompt : Form
    {
        /// <summary>
        /// Both radio buttons have the form as parent, so checking one clears the other; tray
        /// starts selected.
        /// </summary>
        readonly RadioButton tray = new RadioButton { Text = "缩小到托盘", Checked = true, AutoSize = true };
        readonly RadioButton exit = new RadioButton { Text = "退出软件", AutoSize = true };
        readonly CheckBox remember = new CheckBox { Text = "记住我的选择", Checked = true, AutoSize = true };
        public bool ToTray => tray.Checked;
        public bool Remember => remember.Checked;

        public ClosePrompt()
        {
            Text = "关闭窗口"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(320, 168);
            var info = new Label { Text = "缩小后留在右下角，加速会继续。", AutoSize = true, Location = new Point(16, 16) };
            tray.Location = new Point(16, 48); exit.Location = new Point(150, 48);
            remember.Location = new Point(16, 84);
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(136, 124), Width = 80 };
            var no = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(224, 124), Width = 80 };
            // Enter presses OK and Esc presses Cancel, each closing the dialog with its
            // DialogResult.
            AcceptButton = ok; CancelButton = no;
            Controls.AddRange(new Control[] { info, tray, exit, remember, ok, no });
        }
    }
}
