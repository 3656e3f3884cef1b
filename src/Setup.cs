/*
 * Installs a bundled program into a per-user folder and returns an exit code: 0 on success, 1 on
 * any error and 2 if the user cancels. Main checks the system (64-bit OS, Windows version, free
 * disk space, a browser, PowerShell), asks for confirmation and stops running copies. It then
 * extracts the embedded BHotel.zip resource and test-runs the bundled Node.js. Last, it creates
 * shortcuts and launches BHotel.exe. Each step appends to the shared static Log through Note, and
 * WriteLog flushes that log to the temp folder on both the success and failure paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Установщик BHotel: распаковывает встроенную программу в папку пользователя,
/// проверяет среду, создаёт ярлыки и запускает программу.</summary>
internal static class Setup
{
  /// <summary>
  /// Only checks that the variable is set and non-empty, so BHOTEL_SILENT=0 still turns silent mode
  /// on.
  /// </summary>
  static bool Env(string n) { return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable(n)); }

  // ------------------------------------------------------------------ журнал
  static readonly StringBuilder Log = new StringBuilder();
  /// <summary>
  /// Timestamps carry only the time of day, since one run's log covers a single session.
  /// </summary>
  static void Note(string s) { Log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + s); }

  /// <summary>Создаёт ярлык .lnk через WScript.Shell.</summary>
  static void Shortcut(string lnk, string target, string args, string dir, string desc)
  {
    // Late-bound COM through the ProgID, so no interop assembly is referenced; all members below
    // are resolved at runtime.
    dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    dynamic s = sh.CreateShortcut(lnk);
    s.TargetPath       = target;
    s.Arguments        = args;
    s.WorkingDirectory = dir;
    s.Description      = desc;
    // The ",0" suffix selects the first icon embedded in the target executable.
    s.IconLocation     = target + ",0";
    s.Save();
  }

  /// <summary>
  /// Returns null when the key or value is missing, or on any exception. A null name reads the
  /// key's default value, as FindBrowser needs. Non-string values such as a DWORD come back as
  /// their decimal text, e.g. "10".
  /// </summary>
  static string RegStr(RegistryKey hive, string path, string name)
  {
    try { using (RegistryKey k = hive.OpenSubKey(path)) {
            object v = k == null ? null : k.GetValue(name);
            return v == null ? null : v.ToString(); } } catch { return null; }
  }

  /// <summary>Ищет браузер Edge или Chrome: сначала App Paths в реестре, затем стандартные папки.</summary>
  static string FindBrowser()
  {
    // Loop order sets priority: Edge before Chrome, and HKLM before HKCU for each. A registry hit
    // counts only if the file really exists.
    string[] exes = { "msedge.exe", "chrome.exe" };
    foreach (string exe in exes)
      foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
      {
        string p = RegStr(hive, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exe, null);
        if (!String.IsNullOrEmpty(p) && File.Exists(p)) return p;
      }
    // Fallback when App Paths gives nothing. Unset environment variables yield null here and are
    // skipped by the check below.
    foreach (string baseDir in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                                       Environment.GetEnvironmentVariable("ProgramFiles"),
                                       Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
    {
      if (String.IsNullOrEmpty(baseDir)) continue;
      foreach (string rel in new[] { "Microsoft\\Edge\\Application\\msedge.exe",
                                     "Google\\Chrome\\Application\\chrome.exe" })
        if (File.Exists(Path.Combine(baseDir, rel))) return Path.Combine(baseDir, rel);
    }
    return null;
  }

  /// <summary>Предлагает установить Edge через winget, если он есть, затем ищет браузер снова.</summary>
  static string InstallEdge(bool silent)
  {
    string wingetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\winget.exe");
    // Silent mode never prompts, so a missing browser is only logged and the caller adds a
    // warning.
    if (silent || !File.Exists(wingetPath)) {
      Note("Edge не установлен: " + (silent ? "тихая установка" : "winget не найден"));
      return null;
    }
    if (MessageBox.Show("Для окна программы нужен браузер Microsoft Edge, на компьютере его нет.\n\nУстановить Microsoft Edge сейчас? Нужен интернет, это займёт несколько минут.",
      "Установка BHotel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
    string dir = Path.GetTempPath();
    string outp;
    // The limit is 900000 ms, i.e. 15 minutes. The exit code is only logged; success is judged by
    // searching for the browser again.
    int code = RunHidden(wingetPath, "install --id Microsoft.Edge -e --silent --accept-package-agreements --accept-source-agreements", dir, out outp, 900000);
    Note("Установка Edge через winget: код " + code);
    return FindBrowser();
  }

  /// <summary>Запускает процесс без окна, ждёт, ловит вывод; ограничение по времени.</summary>
  static int RunHidden(string file, string args, string dir, out string output, int timeoutMs = 20000)
  {
    // Stays empty if the process times out.
    output = "";
    var psi = new ProcessStartInfo(file, args);
    psi.UseShellExecute = false;
    psi.CreateNoWindow = true;
    psi.RedirectStandardOutput = true;
    psi.RedirectStandardError = true;
    psi.WorkingDirectory = dir;
    using (var p = Process.Start(psi))
    {
      // Both pipes are read at once, so a full error pipe cannot stall the child and the limit holds.
      var stdout = p.StandardOutput.ReadToEndAsync(); var stderr = p.StandardError.ReadToEndAsync();
      // On timeout the child is killed and -1 is returned. Callers test for a non-zero code, so a
      // hang counts as a failure.
      if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch {} return -1; }
      // Stdout and stderr are concatenated, not interleaved in time order.
      output = (stdout.Result + stderr.Result).Trim();
      return p.ExitCode;
    }
  }

  /// <summary>
  /// Single-threaded apartment for the message boxes and the COM shell object.
  /// </summary>
  [STAThread]
  static int Main()
  {
    bool silent = Env("BHOTEL_SILENT");
    // BHOTEL_DIR overrides the default LocalApplicationData\BHotel target.
    string dir  = Environment.GetEnvironmentVariable("BHOTEL_DIR");
    if (String.IsNullOrEmpty(dir))
      dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BHotel");

    var warnings = new List<string>();
    try
    {
      // ---------- среда
      if (!Environment.Is64BitOperatingSystem)
        throw new Exception("Нужна 64-разрядная Windows 10 или 11. На этом компьютере 32-разрядная Windows — BHotel на ней не работает.");

      string major = RegStr(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
      string build = RegStr(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber");
      Note("Windows: " + (major ?? "?") + ", сборка " + (build ?? "?"));
      // If the build value is missing, TryParse leaves bn at 0, so the warning fires instead of an
      // error.
      int bn; int.TryParse(build, out bn);
      if (major != "10" || bn < 17763)
        warnings.Add("Windows старше 10-й версии: программа может работать нестабильно. Рекомендуем Windows 10 или 11.");

      // The drive is taken from the root of the full path, which works even before the target
      // folder exists.
      var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
      long free = drive.AvailableFreeSpace;
      Note("Свободно на диске: " + (free / (1024*1024)) + " МБ");
      // 300L keeps the product in long; the threshold is 314572800 bytes.
      if (free < 300L*1024*1024)
        throw new Exception("На диске меньше 300 МБ свободного места. Освободите место и запустите установку снова.");

      string browser = FindBrowser();
      if (browser == null) browser = InstallEdge(silent);
      Note("Браузер для окна программы: " + (browser ?? "не найден"));
      if (browser == null)
        warnings.Add("Не найден Microsoft Edge или Google Chrome: BHotel откроется в браузере по умолчанию. Для отдельного окна установите Microsoft Edge.");

      // powershell для печати чеков: должен запуститься
      string psOut;
      // Loading System.Drawing proves PowerShell can do the receipt printing. Failure only adds a
      // warning.
      int psCode = RunHidden("powershell.exe", "-NoProfile -NonInteractive -Command \"Add-Type -AssemblyName System.Drawing; 'ok'\"", Path.GetTempPath(), out psOut);
      Note("PowerShell для печати чеков: " + (psCode == 0 ? "есть" : "ошибка " + psOut));
      if (psCode != 0)
        warnings.Add("Не запускается Windows PowerShell: прямая печать на принтер чеков работать не будет, документы печатаются через окно печати.");

      // ---------- наличие прежней установки
      bool exists = File.Exists(Path.Combine(dir, "BHotel.exe"));
      if (!silent)
      {
        DialogResult ok = MessageBox.Show(
          (exists ? "Обновить BHotel в папке\n" : "Установить BHotel в папку\n") + dir + " ?\n\nВсё нужное для работы уже внутри установщика. Данные гостиницы при обновлении сохраняются.",
          "Установка BHotel", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        // Cancel returns before anything on disk is changed.
        if (ok != DialogResult.OK) return 2;
      }

      // ---------- остановить запущенный BHotel, чтобы обновить файлы
      foreach (var p in Process.GetProcessesByName("node"))
        try { if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); } } catch {}

      // ---------- распаковка
      Directory.CreateDirectory(dir);
      // The trailing separator keeps a sibling folder such as "BHotel2" from passing the prefix
      // check meant for "BHotel".
      string prefix = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      // Counts only file entries; directory entries are not counted.
      int files = 0;
      // The resource name must match exactly. If the stream is null, the ZipArchive constructor
      // throws and the catch below returns 1.
      using (var zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BHotel.zip"))
      using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
      {
        foreach (var e in zip.Entries)
        {
          // GetFullPath resolves ".." segments, so an entry that climbs out of dir fails the
          // prefix test and is skipped.
          string dest = Path.GetFullPath(Path.Combine(dir, e.FullName));
          if (!dest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue; // защита от zip-slip
          // Zip directory entries are recognised by their trailing slash.
          if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\"))
            Directory.CreateDirectory(dest);
          else
          {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // Overwrite is on so updates replace shipped files. Files absent from the archive,
            // such as existing data, are left in place.
            e.ExtractToFile(dest, true);
            files++;
          }
        }
      }
      Note("Распаковано файлов: " + files);

      // ---------- проверка: встроенный Node.js на месте и модуль базы данных грузится
      var nodePath = Path.Combine(dir, "runtime", "node.exe");
      string rtOut;
      // Unix: ExtractToFile leaves no execute bit.
      if (Path.DirectorySeparatorChar == '/') RunHidden("chmod", "+x \"" + nodePath + "\"", dir, out rtOut);
      // Starts the bundled node, loads node:sqlite and runs a query on an in-memory database. On
      // success it prints the runtime version, which is logged.
      int rtCode = RunHidden(nodePath, "--no-warnings -e \"const{DatabaseSync}=require('node:sqlite');new DatabaseSync(':memory:').exec('select 1');console.log(process.version)\"", dir, out rtOut);
      Note("Встроенный Node.js: " + (rtCode == 0 ? rtOut : "ошибка " + rtOut));
      // The files are already extracted at this point; the installer aborts without removing them.
      if (rtCode != 0)
        throw new Exception("Встроенный модуль программы не запустился (" + rtOut + "). Проверьте, не блокирует ли его антивирус, и запустите установку снова.");

      // ---------- ярлыки
      string exe = Path.Combine(dir, "BHotel.exe");
      // BHOTEL_NO_SHORTCUT skips all shortcut work, including removal of the old shortcut.
      if (!Env("BHOTEL_NO_SHORTCUT"))
      {
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BHotel.lnk"),
                 exe, "", dir, "BHotel");
        string startDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BHotel");
        Directory.CreateDirectory(startDir);
        Shortcut(Path.Combine(startDir, "BHotel.lnk"), exe, "", dir, "BHotel");
        // The same executable is given the --network and --stop arguments for the other two
        // entries.
        Shortcut(Path.Combine(startDir, "BHotel — доступ с телефонов.lnk"), exe, "--network", dir, "BHotel с доступом для телефонов и других компьютеров в сети");
        Shortcut(Path.Combine(startDir, "Остановить BHotel.lnk"), exe, "--stop", dir, "Остановить BHotel");
        // прежний ярлык, одиночный, удаляем
        string oldLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BHotel.lnk");
        // A single shortcut directly in Programs is replaced by the new BHotel subfolder.
        if (File.Exists(oldLnk)) File.Delete(oldLnk);
        Note("Ярлыки созданы");
      }

      // ---------- запуск
      if (!Env("BHOTEL_NO_START"))
      {
        var psi = new ProcessStartInfo(exe);
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        // Started without waiting; the installer's result does not depend on the program's run.
        Process.Start(psi);
      }
      Note("Готово" + (warnings.Count > 0 ? ", замечаний: " + warnings.Count : ""));
      // The log is written before the final message box, so it exists while the dialog is still
      // open.
      WriteLog();

      if (!silent)
      {
        string done = exists ? "BHotel обновлён." : "BHotel установлен. Ярлык BHotel — на рабочем столе.";
        done += "\n\nПроверено: Windows, место на диске, встроенный Node.js и база данных" +
                (browser != null ? ", браузер" : "") + (psCode == 0 ? ", печать чеков" : "") + ".";
        if (warnings.Count > 0) done += "\n\nОбратите внимание:\n• " + String.Join("\n• ", warnings);
        MessageBox.Show(done, "Установка BHotel", MessageBoxButtons.OK,
                        warnings.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
      }
      return 0;
    }
    catch (Exception ex)
    {
      // The log gets the full exception text with its stack trace; the user sees only the message.
      Note("ОШИБКА: " + ex);
      WriteLog();
      if (!silent)
        MessageBox.Show("Не удалось установить BHotel:\n" + ex.Message, "Установка BHotel",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static void WriteLog()
  {
    // Overwrites the previous run's log. Write errors are swallowed so logging cannot change the
    // exit code.
    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "BHotel-setup.log"), Log.ToString(), Encoding.UTF8); } catch {}
  }
}
