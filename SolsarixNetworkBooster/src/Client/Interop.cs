/*
 * Exposes the methods the WebView2 page calls to start and stop boosting, read statistics, change
 * settings and handle closing. StartBoost deserializes the page's rules and routes, hands them to
 * the rules manager, the static RoutesInUsing and the authenticator, rebuilds the per-process
 * proxy entries in ProxyRuleUtils, then starts or updates the WSK host and starts the StatManager
 * loop. StopBoost undoes each of these steps. Main's isBoosting flag is shared between the two
 * methods and decides whether a stats loop is already running. The tray and close methods end the
 * program by setting Main's forceExit and then calling Close.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Client.Models;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.Server;
using Solsarix.Network.Booster.Shared;
using Solsarix.Network.Booster.WSK.Managed;
using System.Runtime.InteropServices;

namespace Solsarix.Network.Booster.Client
{
    /// <summary>
    /// The host object the page reaches as chrome.webview.hostObjects.Solsarix.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Interop : IDisposable
    {
        // 正在使用的线路：线路 id → 线路信息，StatManager 按其 Ping 地址测延迟
        public static Dictionary<string, RouteViewModel>? RoutesInUsing;

        /// <summary>
        /// The form whose log writer, isBoosting and forceExit flags, icon, title and visibility
        /// are read and changed here.
        /// </summary>
        private readonly Main main;
        /// <summary>
        /// Created on the first HideToTray, reused by later calls, and released by Dispose.
        /// </summary>
        private NotifyIcon? tray;

        public Interop(Main main, WebView2 webView)
        {
            this.main = main;
        }

        /// <summary>
        /// Services are looked up on every call instead of being held, so Program.Services must be
        /// set before the page calls in.
        /// </summary>
        static IServiceProvider Services => Program.Services!;

        // 页面的 console 输出与错误，写入 Main 打开的日志文件（加载完成前为 null）
        public void Log(string text, string type)
        {
            // The writer is copied to a local so that the null check and the lock both use the
            // same object.
            var sw = main.sw;
            if (sw == null) return;
            // The lock keeps lines from page callbacks on different threads from mixing within one
            // write.
            lock (sw)
            {
                sw.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{type}] {text}");
                // Each line is flushed at once, so the file holds every line written so far even
                // if the process ends abruptly.
                sw.Flush();
            }
        }

        // 开始加速：规则、线路、令牌生效，驱动按进程转发，统计开始。返回驱动是否启动。
        public bool StartBoost(string rulesJson, string routesJson, uint token)
        {
            // JSON "null" gives an empty list, so CurrentRules and the loop below see no rules
            // rather than null; malformed JSON throws here, before any state has changed.
            var rules = JsonConvert.DeserializeObject<List<BoostRule>>(rulesJson) ?? [];
            Services.GetRequiredService<IRulesManager>().CurrentRules = rules;
            // JSON "null" leaves RoutesInUsing null, which is the same state StopBoost sets.
            RoutesInUsing = JsonConvert.DeserializeObject<Dictionary<string, RouteViewModel>>(routesJson);
            ((HashAuthenticator)Services.GetRequiredService<IAuthenticator>()).Token = token;

            // Every call rebuilds the entries from scratch, so a process left out of the new rules
            // stops being proxied.
            ProxyRuleUtils.RemoveAllProxies();
            foreach (var rule in rules)
            {
                // A null route table makes `?.Count > 0` false, so the protocol is skipped; a rule
                // with both TCP and UDP routes adds two entries for its process.
                if (rule.TcpRoutes?.Count > 0) ProxyRuleUtils.AddProxy(rule.Process, true);
                if (rule.UdpRoutes?.Count > 0) ProxyRuleUtils.AddProxy(rule.Process, false);
                if (rule.DisableIPv6) ProxyRuleUtils.BlockProcessIPv6(rule.Process);
            }

            var wsk = Services.GetRequiredService<WinsockKernelNativeHost>();
            var started = true;
            // A host that is already running only reloads the rules just written to
            // ProxyRuleUtils, and started stays true on that path.
            if (wsk.IsStarted) wsk.UpdateRules();
            else started = Services.GetRequiredService<IWinsockKernel>().Start();

            // 已在加速时统计循环已经在跑，不再开第二个
            if (!main.isBoosting) _ = Services.GetRequiredService<StatManager>().Start();
            // Set after the check above, so a second StartBoost during a boost sees true and does
            // not start a second stats loop.
            main.isBoosting = true;
            // Returns false only when a fresh Start fails; a rule update always reports true.
            return started;
        }

        // 停止加速：撤销 StartBoost 所做的一切；未加速时调用也无妨（每次关闭窗口都会调用）
        public void StopBoost()
        {
            ProxyRuleUtils.RemoveAllProxies();
            Services.GetRequiredService<IWinsockKernel>().Stop();
            Services.GetRequiredService<StatManager>().Stop();
            Services.GetRequiredService<IRulesManager>().CurrentRules = [];
            RoutesInUsing = null;
            Services.GetRequiredService<IAuthenticator>().ClearChannelTokens();
            // Clearing the flag means the next StartBoost starts a new stats loop.
            main.isBoosting = false;
        }

        // 总流量、每个周期的流量、节点延迟与正在转发的连接
        public string GetStatistics()
        {
            var sm = Services.GetRequiredService<StatManager>();
            // These casts need the concrete PBUdpInterceptor and HashAuthenticator to be
            // registered, because RelayInfo and Token exist only on those types. The Relays list
            // has the UDP entries first, then the TCP ones.
            var udp = (PBUdpInterceptor)Services.GetRequiredService<IUdpInterceptor>();
            var tcp = Services.GetRequiredService<PBTcpServer>();
            return JsonConvert.SerializeObject(new
            {
                Traffic = TrafficStat.Traffic,
                Traffics = sm.Traffics,
                Nodes = sm.Nodes.Values,
                Relays = udp.RelayInfo.Concat(tcp.RelayInfo),
            }, new IPEndPointConverter());
        }

        // 高级设置
        public string GetSettings()
        {
            return JsonConvert.SerializeObject(ClientSettingsStore.Current);
        }

        public void SetSettings(string json)
        {
            // JSON "null" yields a default ClientSettings, so all four stored fields are reset to
            // their defaults.
            var value = JsonConvert.DeserializeObject<ClientSettings>(json) ?? new ClientSettings();
            ClientSettingsStore.Update(s =>
            {
                s.Hardware = value.Hardware;
                s.CloseAction = value.CloseAction;
                s.BlockWin = value.BlockWin;
                s.Transfer = TransferMode.Normalize(value.Transfer);
            });
            // 硬件加速与关闭方式在 Main 读取它们的地方生效；屏蔽 Win 键与传输模式立即生效
            try { WinKeyBlock.SetEnabled(value.BlockWin); } catch { }
            TransferMode.Apply(value.Transfer);
        }

        // 缩到托盘：点图标恢复窗口，菜单里可以退出
        public void HideToTray()
        {
            // The icon and its handlers are built once; later calls only show it again.
            if (tray == null)
            {
                tray = new NotifyIcon { Icon = main.Icon, Text = main.Text };
                tray.MouseClick += (_, e) =>
                {
                    // Only a left click restores the window; a right click opens the context menu.
                    if (e.Button != MouseButtons.Left) return;
                    // The icon is hidden while the window is shown, so the icon and the window
                    // never appear together.
                    tray.Visible = false;
                    main.Show();
                    main.Activate();
                };
                tray.ContextMenuStrip = new ContextMenuStrip();
                tray.ContextMenuStrip.Items.Add("退出", null, (_, _) =>
                {
                    // forceExit is set before Close, the same pair PromptClose uses for exit.
                    main.forceExit = true;
                    main.Close();
                });
            }
            tray.Visible = true;
            main.Hide();
        }

        // 询问关闭方式；勾选「记住」时保存选择
        public void PromptClose()
        {
            using var prompt = new ClosePrompt();
            // Cancelling or dismissing the dialog leaves the window as it is and saves nothing.
            if (prompt.ShowDialog(main) != DialogResult.OK) return;
            if (prompt.Remember)
                ClientSettingsStore.Update(s => s.CloseAction = prompt.ToTray ? "tray" : "exit");
            if (prompt.ToTray)
            {
                HideToTray();
                return;
            }
            main.forceExit = true;
            main.Close();
        }

        public void Dispose()
        {
            // Only the tray icon is released; nothing that boosting started is stopped here.
            tray?.Dispose();
            tray = null;
        }
    }
}
