/*
 * Starts a Node server that sits beside the executable and opens it in a browser app window, or,
 * with --stop, kills whatever listens on port 3000. A server counts as up when /manifest.json
 * returns HTTP 200: IsUp checks loopback and UpAt checks any base URL. With --network it picks a
 * LAN IPv4 address and adds a firewall rule. A server that answers only on loopback is restarted
 * so it binds to every interface. Start failures are shown in message boxes and return exit code
 * 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class BHotel {
  /// <summary>
  /// Probe URL, firewall rule, PowerShell stop command and the address shown for phones all use
  /// this port.
  /// </summary>
  const int Port = 3000;
  static readonly string Url = "http://127.0.0.1:" + Port;

  static bool IsUp() {
    try {
      var req = (HttpWebRequest)WebRequest.Create(Url + "/manifest.json");
      req.Timeout = 900;
      req.Proxy = null;
      using (var resp = (HttpWebResponse)req.GetResponse()) return resp.StatusCode == HttpStatusCode.OK;
    } catch { return false; }
  }

  // Браузер без лишних панелей (слой окна PWA режим).
  static string FindBrowser() {
    // Edge is tried before Chrome and machine-wide before per-user; the first App Paths entry
    // whose file exists wins, and registry errors only move the search on.
    foreach (var exe in new[] { "msedge.exe", "chrome.exe" }) {
      foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
        try {
          using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
            var p = k == null ? null : k.GetValue(null) as string;
            if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
          }
        } catch { }
      }
    }
    // Falls back to standard install folders and skips unset variables; null makes Main open the
    // URL with the default handler.
    var roots = new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                        Environment.GetEnvironmentVariable("ProgramFiles"),
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
    foreach (var r in roots) {
      if (string.IsNullOrEmpty(r)) continue;
      foreach (var rel in new[] { @"Microsoft\Edge\Application\msedge.exe", @"Google\Chrome\Application\chrome.exe" }) {
        var p = Path.Combine(r, rel);
        if (File.Exists(p)) return p;
      }
    }
    return null;
  }

  // Останавливает любой процесс, слушающий порт BHotel.
  static void StopServer(string dir) {
    // Kills every process listening on the port, whatever it is, and waits up to 15 s for
    // PowerShell to finish.
    var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -Command \"Get-NetTCPConnection -LocalPort " + Port +
      " -State Listen -ErrorAction SilentlyContinue | ForEach-Object { Stop-Process -Id $_.OwningProcess -Force }\"");
    psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = dir;
    using (var p = Process.Start(psi)) p.WaitForExit(15000);
  }

  static string LanIp() {
    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
      if (ni.OperationalStatus != OperationalStatus.Up) continue;
      if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
      // Adapters without a gateway are skipped; the first IPv4 address of the first qualifying
      // interface is returned, in enumeration order.
      if (ni.GetIPProperties().GatewayAddresses.Count == 0) continue;
      foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
          return ip.Address.ToString();
    }
    return null;
  }

  static bool UpAt(string baseUrl) {
    try {
      var req = (HttpWebRequest)WebRequest.Create(baseUrl + "/manifest.json");
      req.Timeout = 1500;
      req.Proxy = null;
      using (var resp = (HttpWebResponse)req.GetResponse()) return resp.StatusCode == HttpStatusCode.OK;
    } catch { return false; }
  }

  // Правило входящего подключения для порта 3000 (нужно для сетевого режима).
  static void EnsureFirewall() {
    try {
      var check = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"BHotel\"");
      check.UseShellExecute = false; check.CreateNoWindow = true; check.RedirectStandardOutput = true;
      using (var p = Process.Start(check)) {
        // Drains the redirected output so netsh cannot block on a full pipe while waited on; exit
        // code 0 means a rule named BHotel already exists.
        p.StandardOutput.ReadToEndAsync();
        p.WaitForExit(10000);
        if (p.ExitCode == 0) return; // правило уже есть
      }
      var psi = new ProcessStartInfo("netsh", "advfirewall firewall add rule name=\"BHotel\" dir=in action=allow protocol=TCP localport=" + Port + " profile=private,domain");
      // The runas verb needs UseShellExecute true and raises the elevation prompt; if it is
      // refused, the catch leaves the firewall unchanged.
      psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden; // UAC
      using (var p = Process.Start(psi)) p.WaitForExit(30000);
    } catch { }
  }

  /// <summary>
  /// Fire-and-forget start; callers poll IsUp themselves for readiness.
  /// </summary>
  static void Run(string file, string args, bool hidden, string dir) {
    var psi = new ProcessStartInfo(file, args);
    psi.UseShellExecute = false;
    psi.WorkingDirectory = dir;
    if (hidden) { psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden; }
    Process.Start(psi);
  }

  [STAThread]
  static int Main(string[] argv) {
    string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    bool network = Array.IndexOf(argv, "--network") >= 0;   // открыть для телефонов и других ПК
    bool stop = Array.IndexOf(argv, "--stop") >= 0;          // остановить фоновый сервер

    if (stop) {
      // Same command as StopServer but not awaited, so the launcher exits at once.
      Run("powershell.exe", "-NoProfile -Command \"Get-NetTCPConnection -LocalPort " + Port + " -State Listen -ErrorAction SilentlyContinue | ForEach-Object { Stop-Process -Id $_.OwningProcess -Force }\"", true, dir);
      return 0;
    }

    string lan = network ? LanIp() : null;
    if (network) {
      EnsureFirewall();
      if (IsUp() && lan != null && !UpAt("http://" + lan + ":" + Port)) {
        // Сервер уже запущен только на этом ПК — перезапустим его, чтобы он слушал в сети.
        StopServer(dir);
        for (int i = 0; i < 20 && IsUp(); i++) Thread.Sleep(250);
      }
    }

    if (!IsUp()) {
      if (!File.Exists(Path.Combine(dir, "server", "index.js"))) {
        MessageBox.Show("Рядом с BHotel.exe нет папки server. Файл BHotel.exe должен лежать в папке программы.", "BHotel", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
      }
      Directory.CreateDirectory(Path.Combine(dir, "data"));
      string log = Path.Combine(dir, "data", "server.log");
      // node внутри, если установщик его положил; иначе берём системный.
      string node = File.Exists(Path.Combine(dir, "runtime", "node.exe")) ? Path.Combine("runtime", "node.exe") : "node";
      string cmd = "/c " + (network ? "set HOST=0.0.0.0&& " : "") + node + " --no-warnings " + Path.Combine("server", "index.js") + " >> \"" + log + "\" 2>&1";
      try { Run("cmd.exe", cmd, true, dir); }
      catch (Exception e) { MessageBox.Show("Не удалось запустить сервер: " + e.Message, "BHotel", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
      // Up to 50 polls with 300 ms sleeps, each probe also taking up to its 900 ms timeout.
      for (int i = 0; i < 50 && !IsUp(); i++) Thread.Sleep(300);
    }

    if (!IsUp()) {
      MessageBox.Show("Сервер BHotel не запустился.\n\nЗапустите установщик BHotel ещё раз — он проверит компьютер и восстановит файлы.\nПодробности: data\\server.log", "BHotel", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }

    // Without a LAN address, network mode carries on silently on loopback only.
    if (network && lan != null) {
      MessageBox.Show("BHotel открыт для телефонов и других компьютеров в этой сети Wi-Fi.\n\nАдрес для телефона:\nhttp://" + lan + ":" + Port,
                      "BHotel", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    string browser = FindBrowser();
    try {
      // --app opens a window without browser toolbars at 1440×900; if launching throws, the
      // default URL handler is used instead.
      if (browser != null) Run(browser, "--app=" + Url + " --window-size=1440,900", false, dir);
      else Process.Start(Url);
    } catch { Process.Start(Url); }
    return 0;
  }
}
