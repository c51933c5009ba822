/*
 * Keeps the executable current. CheckAsync downloads a newer build from the app's own site into a
 * staging folder next to a version file. Pending reports what is staged. ApplyPending, called at
 * startup before the window exists, hands the file swap to a batch script and tells Main to exit.
 * Versions are compared with the running Bridge.AppVersion, and State skips a check while another
 * is marked in progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace MelriVan.Windows {
  // Trae la versión nueva del programa desde el mismo sitio de la página y la deja lista; se
  // aplica en el próximo inicio, sin volver a bajar nada a mano.
  static class Updater {
    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriVan", "update");
    static string NewExe { get { return Path.Combine(Dir, "MelriVan-new.exe"); } }
    static string NewVersion { get { return Path.Combine(Dir, "version.txt"); } }
    static Version Current { get { return new Version(Bridge.AppVersion); } }

    // Lo que haya bajado y que todavía no se aplique, para decírselo a la página sin arrancar nada.
    public static string Pending() {
      try {
        if (!File.Exists(NewExe) || !File.Exists(NewVersion)) return "";
        var v = File.ReadAllText(NewVersion).Trim();
        Version parsed;
        // Only a staged build strictly newer than the running one counts. Anything missing or
        // unreadable gives "".
        return Version.TryParse(v, out parsed) && parsed > Current ? v : "";
      } catch { return ""; }
    }

    /// <summary>
    /// Volatile so writes from the background check are seen by readers on other threads.
    /// </summary>
    public static volatile string State = "";
    public static volatile string LastError = "";

    // Se lanza justo al arrancar: el archivo que está corriendo no se puede cambiar, así que
    // lo aplica un archivito de instrucciones que espera que el programa se cierre y lo vuelve
    // a abrir con el nuevo.
    public static bool ApplyPending() {
      try {
        if (!File.Exists(NewExe) || !File.Exists(NewVersion)) return false;
        Version v;
        // A staged build that is not newer is stale: its executable is deleted and startup goes on
        // normally.
        if (!Version.TryParse(File.ReadAllText(NewVersion).Trim(), out v) || v <= Current) { File.Delete(NewExe); return false; }
        var me = Process.GetCurrentProcess();
        var exe = me.MainModule.FileName;
        var script = Path.Combine(Dir, "update.cmd");
        // The script polls once a second until this process id leaves the task list. It then
        // copies the new executable over the running one, deletes the staged copy only if the copy
        // succeeded, and starts the program again.
        File.WriteAllText(script,
          "@echo off\r\n" +
          ":wait\r\n" +
          string.Format("tasklist /fi \"PID eq {0}\" | find \"{0}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n", me.Id) +
          "copy /y \"" + NewExe + "\" \"" + exe + "\" >nul && del \"" + NewExe + "\"\r\n" +
          "start \"\" \"" + exe + "\"\r\n");
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false });
        return true;
      } catch { return false; }
    }

    // Comprueba en segundo plano y sólo baja el archivo entero cuando la versión es más nueva.
    public static Task CheckAsync(Uri site) {
      return Task.Run(() => {
        // A non-empty State means a check or download is already marked running, so this call does
        // nothing.
        if (State.Length > 0) return;
        // The finally clears State on every exit path, including the early returns, so a later
        // call can check again.
        State = "checking"; LastError = "";
        try {
          // Que pueda hablar TLS 1.2.
          ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
          using (var c = new WebClient()) {
            // Cuál es la última: un texto con la versión, junto al .exe en /downloads.
            var v = c.DownloadString(new Uri(site, "/downloads/windows-version.txt")).Trim();
            Version parsed;
            if (!Version.TryParse(v, out parsed) || parsed <= Current) return;
            // Skips the download when this exact version is already staged.
            if (Pending() == v) return;           // ya se bajó ésta antes
            Directory.CreateDirectory(Dir);
            State = "downloading";
            // Downloading into a .part file means a half-written file is never taken for the
            // staged executable.
            var tmp = NewExe + ".part";
            c.DownloadFile(new Uri(site, "/downloads/MelriVan-Windows.exe"), tmp);
            // Tiene que ser un .exe: empieza con "MZ".
            var head = new byte[2];
            using (var f = File.OpenRead(tmp)) f.Read(head, 0, 2);
            // A file under 300000 bytes or without the "MZ" header is discarded.
            if (new FileInfo(tmp).Length < 300000 || head[0] != 0x4D || head[1] != 0x5A) { File.Delete(tmp); return; }  // una descarga incompleta o cortada
            if (File.Exists(NewExe)) File.Delete(NewExe);
            File.Move(tmp, NewExe);
            // The version file is written last, and Pending and ApplyPending act only when both
            // files exist.
            File.WriteAllText(NewVersion, v);
          }
        } catch (Exception ex) { LastError = ex.Message; }
        finally { State = ""; }
      });
    }
  }
}
