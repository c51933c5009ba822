/*
 * Records camera streams with ffmpeg into two-minute MP4 pieces, running one background loop per
 * camera, and answers the page with JSON text. Start registers a Job keyed by the sanitized camera
 * name and launches Loop. Loop keeps restarting ffmpeg after failures and prunes old pieces while
 * it runs. StopJob cancels the job and asks ffmpeg to quit. Piece names start with the recording
 * time, so sorting by name sorts by time, which List, Days and Prune rely on. Cut copies a range
 * of one recording into a clips folder in the background and reports through Camera's pending and
 * done ids.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVan.Windows {

  // Lee el stream de la cámara y lo parte en trozos de 2 minutos que se guardan solos, y borra
  // lo más viejo cuando ya se ocupó el tope configurado. El motor es ffmpeg: el vídeo no se
  // recodifica, se copia tal como viene de la cámara.
  static class Recorder {
    const int PieceSeconds = 120;   // trozos de 2 min
    /// <summary>
    /// Keyed by sanitized camera name, and read and written both by callers and by the background
    /// loops.
    /// </summary>
    static readonly ConcurrentDictionary<string, Job> Jobs = new ConcurrentDictionary<string, Job>();

    public static string Root() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MelriVan", "Grabaciones"); }
    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so a name cannot add separators or dots to a path.
    /// For example, "Caja 1/../x" becomes "Caja1x".
    /// </summary>
    static string Safe(string s) { return new string((s ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()).Trim(); }
    /// <summary>
    /// Names that sanitize to nothing all share the fallback folder "camara".
    /// </summary>
    static string Folder(string cam) { return Path.Combine(Root(), Safe(cam).Length > 0 ? Safe(cam) : "camara"); }

    public static string Start(string cam, string rtspUrl, int maxGb) {
      var ffmpeg = Camera.FfmpegPath();
      if (ffmpeg.Length == 0) return "error: falta el componente de cámaras (ffmpeg).";
      var key = Safe(cam);
      Job job;
      // An existing job always takes the new cap, with a minimum of 1 GB. The same URL keeps the
      // running recorder, and a different URL stops it and starts a new job.
      if (Jobs.TryGetValue(key, out job)) { job.MaxGb = Math.Max(1, maxGb); if (job.Url == rtspUrl) return "ok"; StopJob(key); }
      job = new Job { Url = rtspUrl, MaxGb = Math.Max(1, maxGb), Since = DateTime.Now };
      Jobs[key] = job;
      Directory.CreateDirectory(Folder(cam));
      // Loop runs on a pool thread for the job's whole life, while Start returns at once.
      Task.Run(() => Loop(ffmpeg, cam, job));
      return "ok";
    }

    static void Loop(string ffmpeg, string cam, Job job) {
      var dir = Folder(cam);
      while (!job.Stop.IsCancellationRequested) {
        // A null precheck means recording can proceed. Any other result is stored as LastError and
        // retried after the pause.
        var pre = Camera.Precheck(job.Url);
        if (pre == null) {
          // RTSP sources are forced over TCP, and other sources get no transport option.
          var rtsp = job.Url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) ? "-rtsp_transport tcp " : "";
          // Audio is dropped and video copied without re-encoding. The segment muxer cuts every
          // PieceSeconds, restarts timestamps in each piece and names each file by its start time
          // as year-month-day_hour-minute-second. Quotes are removed from the URL so it stays one
          // quoted argument.
          var args = rtsp + "-hide_banner -loglevel error -i \"" + job.Url.Replace("\"", "") + "\" -an -c:v copy " +
                     "-f segment -segment_time " + PieceSeconds + " -segment_format mp4 " +
                     "-segment_format_options movflags=+faststart -reset_timestamps 1 " +
                     "-strftime 1 \"" + Path.Combine(dir, "%Y-%m-%d_%H-%M-%S.mp4") + "\"";
          try {
            var psi = new ProcessStartInfo(ffmpeg, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardInput = true };
            var p = new Process { StartInfo = psi };
            p.Start();
            job.Proc = p;
            // Stderr is read asynchronously so a full pipe cannot stall ffmpeg while this thread
            // waits.
            var err = p.StandardError.ReadToEndAsync();
            // For each minute ffmpeg keeps running, the loop checks for a stop and trims old
            // pieces, so pruning happens only while recording.
            while (!p.WaitForExit(60000)) {
              if (job.Stop.IsCancellationRequested) break;
              Prune(dir, job.MaxGb);
            }
            if (!p.HasExited) {
              // Writing "q" asks ffmpeg to finish cleanly and close the current piece. It is
              // killed only if it has not exited within five seconds.
              try { p.StandardInput.Write("q"); p.StandardInput.Flush(); } catch { }
              if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } }
            }
            // The error is ffmpeg's stderr text, waited on for at most one second.
            job.LastError = err.Wait(1000) ? err.Result.Trim() : "";
            job.Proc = null; p.Dispose();   // sus manejadores y tuberías no se acumulan entre reintentos
          } catch (Exception ex) { job.LastError = ex.Message; }
        } else job.LastError = pre;
        // Waiting on the token's handle lets a stop cut the 15-second retry pause short.
        if (!job.Stop.IsCancellationRequested) job.Stop.Token.WaitHandle.WaitOne(15000);
      }
    }

    /// <summary>
    /// Removing the job first hides it from Status at once. The loop sees the cancellation and does
    /// the final wait or kill itself.
    /// </summary>
    static void StopJob(string key) {
      Job job;
      if (!Jobs.TryRemove(key, out job)) return;
      job.Stop.Cancel();
      try { if (job.Proc != null && !job.Proc.HasExited) { job.Proc.StandardInput.Write("q"); job.Proc.StandardInput.Flush(); } } catch { }
    }

    /// <summary>
    /// Always answers "ok", even when no job existed.
    /// </summary>
    public static string Stop(string cam) { StopJob(Safe(cam)); return "ok"; }

    public static string Status(string cam) {
      var dir = new DirectoryInfo(Folder(cam));
      var files = dir.Exists ? dir.GetFiles("*.mp4") : new FileInfo[0];
      // Sums every piece on disk, whether or not a job is running, and divides by 1073741824 bytes
      // per gigabyte.
      var gb = files.Sum(f => f.Length) / 1073741824.0;
      Job job; Jobs.TryGetValue(Safe(cam), out job);
      // Between retries this is false even though the job is still registered.
      var recording = job != null && job.Proc != null && !job.Proc.HasExited;
      // Start time in milliseconds since the Unix epoch, UTC, or 0 when there is no job.
      var since = job == null ? 0L : (long)(job.Since.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
      return "{\"recording\":" + (recording ? "true" : "false") + ",\"since\":" + since +
             ",\"gb\":" + gb.ToString("0.00", CultureInfo.InvariantCulture) + ",\"pieces\":" + files.Length +
             ",\"error\":" + Json(job != null ? job.LastError : "") + "}";
    }

    // day = "2026-07-30": devuelve los trozos de ese día, del más viejo al más nuevo.
    public static string List(string cam, string day) {
      var dir = new DirectoryInfo(Folder(cam));
      if (!dir.Exists) return "[]";
      // The day is sanitized too, so the search pattern cannot reach outside the camera folder.
      day = Safe(day);
      var parts = dir.GetFiles(day + "_*.mp4").OrderBy(f => f.Name).ToList();
      var sb = new StringBuilder("[");
      for (var i = 0; i < parts.Count; i++) {
        if (i > 0) sb.Append(',');
        var f = parts[i];
        // Takes the eight characters after the day and its underscore, the HH-mm-ss part:
        // "…_14-30-00.mp4" gives "14-30-00".
        var hora = f.Name.Substring(day.Length + 1, 8);
        sb.Append("{\"file\":").Append(Json(f.FullName)).Append(",\"name\":").Append(Json(hora)).Append(",\"bytes\":").Append(f.Length).Append('}');
      }
      return sb.Append(']').ToString();
    }
    public static string Days(string cam) {
      var dir = new DirectoryInfo(Folder(cam));
      if (!dir.Exists) return "[]";
      // The first ten characters of each name are its day. Shorter names are dropped, duplicates
      // merged, and days listed newest first.
      var days = dir.GetFiles("*.mp4").Select(f => f.Name.Length >= 10 ? f.Name.Substring(0, 10) : "").Where(x => x.Length == 10).Distinct().OrderByDescending(x => x).ToList();
      return "[" + string.Join(",", days.Select(Json)) + "]";
    }

    // Recorta un tramo cualquiera de una grabación y lo guarda en Fotos\Recortes. `file` sólo
    // se acepta si es una grabación de este programa.
    public static string Cut(string file, double startSec, double seconds) {
      // The id is returned immediately, and the result arrives later through Camera.Done under the
      // same id.
      var id = Guid.NewGuid().ToString("N");
      var ffmpeg = Camera.FfmpegPath();
      var full = Path.GetFullPath(file ?? "");
      // GetFullPath resolves ".." segments, so IsMine checks the real location.
      if (ffmpeg.Length == 0 || !IsMine(full) || !File.Exists(full)) return Camera.Fail(id, "error: esa grabación ya no está");
      Camera.Pending(id);
      Task.Run(() => {
        var dir = Path.Combine(Camera.PhotosFolder(), "Recortes");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".mp4");
        var inv = CultureInfo.InvariantCulture;
        // The start is clamped to zero or more and the length to between 1 and 600 seconds. The
        // invariant culture keeps a dot as the decimal separator in both.
        var args = "-hide_banner -loglevel error -ss " + Math.Max(0, startSec).ToString("0.###", inv) + " -i \"" + full + "\" -t " +
                   Math.Max(1, Math.Min(600, seconds)).ToString("0.###", inv) + " -an -c:v copy -movflags +faststart -y \"" + dest + "\"";
        try {
          var psi = new ProcessStartInfo(ffmpeg, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
          using (var p = Process.Start(psi)) {
            // Stderr is drained before waiting so a full pipe cannot block ffmpeg.
            p.StandardError.ReadToEnd();
            p.WaitForExit(120000);
            // An output of 5000 bytes or less counts as a failed cut.
            Camera.Done(id, File.Exists(dest) && new FileInfo(dest).Length > 5000 ? "ok:" + dest : "error: no se pudo recortar ese trozo");
          }
        } catch (Exception ex) { Camera.Done(id, "error: " + ex.Message); }
      });
      return id;
    }

    // Sólo se borra, se sirve o se recorta lo que grabó este mismo programa.
    public static bool IsMine(string full) {
      // The trailing separator makes the prefix match only inside the recordings folder, not a
      // sibling folder whose name merely begins the same way.
      var root = Path.GetFullPath(Root()) + Path.DirectorySeparatorChar;
      return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase);
    }

    // Se guardan piezas de 2 minutos y, cuando ya se ocupó el tope configurado, se borran
    // las más viejas hasta volver a quedar debajo.
    static void Prune(string dir, int maxGb) {
      try {
        var files = new DirectoryInfo(dir).GetFiles("*.mp4").OrderBy(f => f.Name).ToList();
        var total = files.Sum(f => f.Length);
        var limit = maxGb * 1073741824L;
        // Name order is oldest first, and the newest piece is never deleted because it may still
        // be being written. With a 1 GB cap and 1.1 GB on disk, the oldest pieces go one by one
        // until the total is at or under 1 GB.
        foreach (var f in files.Take(Math.Max(0, files.Count - 1))) {
          if (total <= limit) break;
          // A piece that cannot be deleted is skipped, and its size stays counted.
          try { var l = f.Length; f.Delete(); total -= l; } catch { }
        }
      } catch { }
    }
    /// <summary>
    /// Escapes backslashes and quotes and turns line breaks into spaces.
    /// </summary>
    static string Json(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\""; }

    /// <summary>
    /// Shared between callers and Loop: Proc is set only while an ffmpeg process is running and is
    /// null between attempts.
    /// </summary>
    sealed class Job { public string Url = ""; public int MaxGb; public CancellationTokenSource Stop = new CancellationTokenSource(); public Process Proc; public string LastError = ""; public DateTime Since; }
  }
}
