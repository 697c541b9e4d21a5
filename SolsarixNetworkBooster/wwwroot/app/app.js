// 主窗口页面（app 与 orbit 共用）：通过宿主对象 Solsarix 开始/停止加速，显示流量与延迟，读写高级设置。
const host = window.chrome.webview.hostObjects.Solsarix;
const $ = id => document.getElementById(id);
let timer = null;

document.getElementById('app').innerHTML = `
<fieldset><legend>加速</legend>
    <label>游戏进程 <input type="text" id="process" placeholder="game.exe"></label>
    <label>线路（IP:端口） <input type="text" id="relay" placeholder="203.0.113.1:7000"></label>
    <label>通道 <input type="text" id="channel" value="1"></label>
    <label>测速地址（IP:端口） <input type="text" id="ping" placeholder="203.0.113.1:7001"></label>
    <label>令牌 <input type="text" id="token" value="0"></label>
    <button id="start">开始加速</button> <button id="stop">停止</button>
    <div id="message"></div>
</fieldset>
<fieldset><legend>统计</legend>
    <div>总流量：<span id="traffic">0 B</span></div>
    <div>延迟：<span id="latency">-</span></div>
</fieldset>
<fieldset><legend>高级设置</legend>
    <label><input type="checkbox" id="hardware"> 硬件加速（GPU，重启后生效）</label>
    <label>关闭窗口时 <select id="closeAction">
        <option value="ask">每次询问</option><option value="tray">缩到托盘</option><option value="exit">退出</option>
    </select></label>
    <label><input type="checkbox" id="blockWin"> 游戏时屏蔽 Win 键</label>
    <label>传输模式 <select id="transfer">
        <option value="fast">快速</option><option value="stable">稳定</option><option value="lossless">防丢包</option>
    </select></label>
</fieldset>`;

function say(text) {
    $('message').textContent = text;
}

function formatBytes(n) {
    const units = ['B', 'KB', 'MB', 'GB'];
    let i = 0;
    while (n >= 1024 && i < units.length - 1) { n /= 1024; i++; }
    return (i ? n.toFixed(1) : n) + ' ' + units[i];
}

// 一条规则：该进程的 TCP 与 UDP 全部端口、全部国家都走这条线路
async function start() {
    const process = $('process').value.trim();
    if (!process) {
        say('请先填写游戏进程名');
        return;
    }
    const relay = $('relay').value.trim();
    const route = relay + '|' + $('channel').value.trim();
    const rule = { Process: process, TcpRoutes: { '*': { '*': route } }, UdpRoutes: { '*': { '*': route } }, DisableIPv6: false };
    const routes = { [relay]: { Relay: relay, Ping: $('ping').value.trim() } };
    const started = await host.StartBoost(JSON.stringify([rule]), JSON.stringify(routes), Number($('token').value) >>> 0);
    say(started ? '加速中' : '加速驱动没有启动');
    if (!timer) timer = setInterval(refresh, 2000);
    refresh();
}

async function stop() {
    await host.StopBoost();
    clearInterval(timer);
    timer = null;
    say('已停止');
}

async function refresh() {
    const stats = JSON.parse(await host.GetStatistics());
    $('traffic').textContent = formatBytes(stats.Traffic);
    const node = stats.Nodes[0];
    const latencies = node ? node.Latencies : [];
    const last = latencies[latencies.length - 1];
    $('latency').textContent = latencies.length === 0 ? '-' : last == null ? '超时' : last + ' ms';
}

async function loadSettings() {
    const s = JSON.parse(await host.GetSettings());
    $('hardware').checked = s.Hardware;
    $('closeAction').value = s.CloseAction;
    $('blockWin').checked = s.BlockWin;
    $('transfer').value = s.Transfer;
}

function saveSettings() {
    host.SetSettings(JSON.stringify({
        Hardware: $('hardware').checked,
        CloseAction: $('closeAction').value,
        BlockWin: $('blockWin').checked,
        Transfer: $('transfer').value,
    }));
}

$('start').onclick = start;
$('stop').onclick = stop;
for (const id of ['hardware', 'closeAction', 'blockWin', 'transfer']) $(id).onchange = saveSettings;
loadSettings();
