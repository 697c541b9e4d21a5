/*
 * Shows a borderless setup window that walks from the Ready screen through Working to Done or
 * Failed, painting each screen itself. Areas() builds the clickable rectangles for the current
 * screen, and the same rectangles drive both painting and mouse hit testing. Clicking Install
 * checks that the user has agreed, creates an Installer from the chosen options and runs it on a
 * background thread. A 100 ms timer then polls the installer's Screen and Percent until it leaves
 * Working. Every click repaints the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SyvaRix.SetupUi
{
    /// <summary>
    /// Installer reports its state with this enum too, and Poll copies that state into the form.
    /// </summary>
    internal enum ScreenId { Ready, Working, Done, Failed }
    /// <summary>
    /// One value per clickable area; None means the point lies in no area.
    /// </summary>
    internal enum Hit
    {
        None, Min, Close, Install, Browse, Auto, Pin,
        Agree, Agreement, Privacy, Child, Done
    }

    /// <summary>
    /// The setup window: a borderless form that paints the current screen over its background
    /// image and acts on clicks in the areas of that screen.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        ScreenId screen = ScreenId.Ready;
        /// <summary>
        /// The default is a per-user folder under local application data, so no machine-wide folder
        /// is needed.
        /// </summary>
        string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Installer.ProductName);
        /// <summary>
        /// Auto-start and the desktop shortcut start ticked, but agreement starts unticked, so
        /// Install stays blocked until the user ticks it.
        /// </summary>
        bool auto = true, pin = true, agree;
        Installer installer;
        /// <summary>
        /// This is a WinForms timer, so Tick and Poll run on the UI thread and can touch the form
        /// directly.
        /// </summary>
        readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 100 };
        readonly Font font = new Font("Microsoft YaHei", 10F);
        readonly Font big = new Font("Microsoft YaHei", 14F, FontStyle.Bold);

        public SetupForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The window takes the Ready image's size, and every background is later stretched to
            // this size.
            ClientSize = Assets.Ready.Size;
            Text = Installer.ProductName + " 安装";
            DoubleBuffered = true;
            poll.Tick += (s, e) => Poll();
        }

        // 各屏幕上可点击的区域
        Dictionary<Hit, Rectangle> Areas()
        {
            var areas = new Dictionary<Hit, Rectangle>();
            areas[Hit.Min] = new Rectangle(Width - 72, 8, 28, 28);
            if (screen != ScreenId.Working) areas[Hit.Close] = new Rectangle(Width - 40, 8, 28, 28);
            if (screen == ScreenId.Ready)
            {
                areas[Hit.Install] = new Rectangle(220, 190, 200, 48);
                areas[Hit.Browse] = new Rectangle(520, 262, 80, 26);
                areas[Hit.Auto] = new Rectangle(40, 304, 120, 22);
                areas[Hit.Pin] = new Rectangle(180, 304, 160, 22);
                areas[Hit.Agree] = new Rectangle(40, 344, 130, 22);
                areas[Hit.Agreement] = new Rectangle(170, 344, 90, 22);
                areas[Hit.Privacy] = new Rectangle(260, 344, 90, 22);
                areas[Hit.Child] = new Rectangle(350, 344, 170, 22);
            }
            if (screen == ScreenId.Done) areas[Hit.Done] = new Rectangle(220, 250, 200, 48);
            return areas;
        }

        /// <summary>
        /// No two rectangles on any screen overlap (Contains excludes the right edge, so Agree
        /// 40–170 and Agreement 170–260 only touch), so the dictionary's order does not matter.
        /// </summary>
        Hit HitTest(Point p)
        {
            foreach (var area in Areas())
                if (area.Value.Contains(p)) return area.Key;
            return Hit.None;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Failed has no image of its own and falls through to the Done background.
            g.DrawImage(screen == ScreenId.Ready ? Assets.Ready : screen == ScreenId.Working ? Assets.Progress : Assets.Done, 0, 0, Width, Height);
            g.DrawImage(Assets.Logo, 24, 20);
            g.DrawString(Installer.ProductName, big, Brushes.White, 84, 30);
            var areas = Areas();
            // Min exists on every screen, so it can be indexed directly. Close is missing while
            // Working, so it is checked first.
            g.DrawString("—", font, Brushes.White, areas[Hit.Min]);
            if (areas.ContainsKey(Hit.Close)) g.DrawString("✕", font, Brushes.White, areas[Hit.Close]);

            switch (screen)
            {
                case ScreenId.Ready:
                    Button(g, areas[Hit.Install], "立即安装");
                    g.DrawString("安装位置：" + installDir, font, Brushes.White, new RectangleF(40, 266, 470, 22));
                    g.DrawString("更改", font, Brushes.LightSkyBlue, areas[Hit.Browse]);
                    Tick(g, areas[Hit.Auto], auto, "开机自动启动");
                    Tick(g, areas[Hit.Pin], pin, "创建桌面快捷方式");
                    Tick(g, areas[Hit.Agree], agree, "我已阅读并同意");
                    g.DrawString("《用户协议》", font, Brushes.LightSkyBlue, areas[Hit.Agreement]);
                    g.DrawString("《隐私政策》", font, Brushes.LightSkyBlue, areas[Hit.Privacy]);
                    g.DrawString("《儿童个人信息保护规则》", font, Brushes.LightSkyBlue, areas[Hit.Child]);
                    break;
                case ScreenId.Working:
                    // Integer maths: at 37%, the bar fills 560 * 37 / 100 = 207 pixels.
                    var percent = installer == null ? 0 : installer.Percent;
                    g.DrawString("正在安装… " + percent + "%", font, Brushes.White, 40, 230);
                    g.FillRectangle(Brushes.DimGray, 40, 260, 560, 12);
                    g.FillRectangle(Brushes.LightSkyBlue, 40, 260, 560 * percent / 100, 12);
                    break;
                case ScreenId.Done:
                    g.DrawString("安装完成", big, Brushes.White, 40, 190);
                    Button(g, areas[Hit.Done], "立即体验");
                    break;
                case ScreenId.Failed:
                    g.DrawString("安装失败", big, Brushes.White, 40, 190);
                    // Failed is only reached through Poll, so installer is set by this point.
                    g.DrawString(installer.Error, font, Brushes.Salmon, new RectangleF(40, 230, 560, 120));
                    break;
            }
        }

        /// <summary>
        /// Centres the label in the rectangle. For a 200-wide rectangle and a 120-wide label, the
        /// text starts at r.X + 40.
        /// </summary>
        void Button(Graphics g, Rectangle r, string text)
        {
            g.FillRectangle(Brushes.RoyalBlue, r);
            var size = g.MeasureString(text, big);
            g.DrawString(text, big, Brushes.White, r.X + (r.Width - size.Width) / 2, r.Y + (r.Height - size.Height) / 2);
        }

        /// <summary>
        /// Draws a 16-pixel box shifted 3 pixels down, adds a three-point check mark when on, and
        /// puts the label 22 pixels to the right.
        /// </summary>
        void Tick(Graphics g, Rectangle r, bool on, string text)
        {
            var box = new Rectangle(r.X, r.Y + 3, 16, 16);
            g.DrawRectangle(Pens.White, box);
            if (on) g.DrawLines(Pens.LightSkyBlue, new[] { new Point(box.X + 3, box.Y + 8), new Point(box.X + 7, box.Y + 12), new Point(box.X + 13, box.Y + 4) });
            g.DrawString(text, font, Brushes.White, r.X + 22, r.Y + 1);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // While Working, only Min can be hit, which keeps the user from closing the window
            // mid-install.
            switch (HitTest(e.Location))
            {
                case Hit.Min: WindowState = FormWindowState.Minimized; break;
                case Hit.Close: Close(); break;
                case Hit.Browse: Browse(); break;
                case Hit.Auto: auto = !auto; break;
                case Hit.Pin: pin = !pin; break;
                case Hit.Agree: agree = !agree; break;
                case Hit.Agreement: Open("agreement.txt"); break;
                case Hit.Privacy: Open("privacy.txt"); break;
                case Hit.Child: Open("child.txt"); break;
                case Hit.Install: Install(); break;
                case Hit.Done: Launch(); break;
            }
            // Repainting after every click makes toggled boxes and a changed path show at once.
            Invalidate();
        }

        void Browse()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = installDir })
            {
                // On cancel, the previous folder is kept.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    installDir = dialog.SelectedPath;
            }
        }

        // 协议文档与安装程序放在一起
        void Open(string document)
        {
            // The path is resolved against the setup program's own folder, not the current
            // directory. Any failure is shown rather than thrown.
            try { Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, document)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
        }

        void Install()
        {
            if (!agree)
            {
                MessageBox.Show(this, "请先阅读并同意用户协议、隐私政策和儿童个人信息保护规则。", Text);
                return;
            }
            // The options are captured at click time; later clicks cannot change them because the
            // Ready areas are gone.
            installer = new Installer
            {
                Source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"),
                Target = installDir,
                AutoStart = auto,
                DesktopShortcut = pin,
            };
            screen = ScreenId.Working;
            // A background thread keeps the window responsive and does not hold the process open
            // once the form closes.
            new Thread(installer.Run) { IsBackground = true }.Start();
            poll.Start();
        }

        void Poll()
        {
            // Reads the state the worker thread sets. When it is no longer Working, polling stops
            // and the form shows that Done or Failed screen.
            if (installer.Screen != ScreenId.Working)
            {
                poll.Stop();
                screen = installer.Screen;
            }
            // Repainting on every tick keeps the percentage and bar current.
            Invalidate();
        }

        void Launch()
        {
            try { Process.Start(installer.ExePath); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            // The form closes whether or not the start succeeded, after any error message has been
            // dismissed.
            Close();
        }
    }
}
