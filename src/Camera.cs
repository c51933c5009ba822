namespace MelriVan.Windows;

using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Cámaras tipo caja (RTSP): fotos y vídeos cortos con ffmpeg.
/// Las fotos para el chat viajan en base64.</summary>
internal static class Camera {
  static readonly ConcurrentDictionary<string, string> Results = new();

  internal static void Pending(string id) => Results[id] = "";
  internal static void Done(string id, string result) => Results[id] = result;
  /// <summary>
  /// Returns the id so the caller can hand it to the page, which reads the error through Result.
  /// </summary>
  internal static string Fail(string id, string error) { Results[id] = error; return id; }

  /// <summary>Dónde está ffmpeg: junto al ejecutable (viene en el paquete), bajo %LOCALAPPDATA%,
  /// en el WinGet Links del usuario o administrador (el Process no lo comparte con una consola nueva),
  /// o en el PATH.</summary>
  public static string FfmpegPath() {
    var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    var hits = new System.Collections.Generic.List<string> {
      Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"),
      Path.Combine(local, "MelriVan", "ffmpeg.exe"),
      Path.Combine(local, "Microsoft", "WinGet", "Links", "ffmpeg.exe"),
      Path.Combine(pf, "WinGet", "Links", "ffmpeg.exe"),
    };
    // Gyan.FFmpeg instalado con winget queda en una carpeta de Packages con sufijo en el nombre:
    // se busca ffmpeg.exe dentro de ella.
    foreach (var packages in new[] { Path.Combine(local, "Microsoft", "WinGet", "Packages"),
                                     Path.Combine(pf, "WinGet", "Packages") }) {
      try {
        if (!Directory.Exists(packages)) continue;
        foreach (var dir in Directory.GetDirectories(packages, "Gyan.FFmpeg*"))
          hits.AddRange(Directory.GetFiles(dir, "ffmpeg.exe", SearchOption.AllDirectories));
      } catch { }
    }
    // Process, user and machine PATH are all read because this process keeps the PATH it started
    // with and misses later installs.
    var paths = new[] { Environment.GetEnvironmentVariable("PATH"),
                        Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User),
                        Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) };
    foreach (var p in string.Join(";", paths.Where(x => !string.IsNullOrEmpty(x))).Split(Path.PathSeparator)) {
      try {
        // Path.Combine throws on invalid characters in a PATH entry; that entry is just skipped.
        if (p.Trim().Length > 0) hits.Add(Path.Combine(p.Trim(), "ffmpeg.exe"));
      } catch { }
    }
    // First existing file wins, so the bundled copy beats any installed one.
    return hits.FirstOrDefault(File.Exists) ?? "";
  }

  /// <summary>Instala ffmpeg en una ventana visible (winget baja el instalador del proveedor del componente). Devuelve ok o el error.</summary>
  public static string InstallFfmpeg() {
    try {
      // cmd /k keeps the window open; the PowerShell download runs only if winget fails, and
      // copies ffmpeg to the %LOCALAPPDATA%\MelriVan folder that FfmpegPath checks.
      Process.Start(new ProcessStartInfo {
        FileName = "cmd.exe",
        Arguments = "/k echo Instalando el componente de camaras (ffmpeg). Puede tardar unos minutos... "
                  + "& (winget install --id Gyan.FFmpeg -e --accept-package-agreements --accept-source-agreements "
                  + "|| powershell -NoProfile -ExecutionPolicy Bypass -Command \""
                  + "$ErrorActionPreference='Stop'; [Net.ServicePointManager]::SecurityProtocol='Tls12'; "
                  + "$d=Join-Path $env:LOCALAPPDATA 'MelriVan'; New-Item -ItemType Directory -Force $d | Out-Null; "
                  + "$z=Join-Path $env:TEMP 'ns-ffmpeg.zip'; $x=Join-Path $env:TEMP 'ns-ffmpeg'; "
                  + "Write-Host 'Descargando de gyan.dev...'; "
                  + "Invoke-WebRequest 'https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip' -OutFile $z -UseBasicParsing; "
                  + "Expand-Archive $z $x -Force; "
                  + "Copy-Item (Get-ChildItem $x -Recurse -Filter ffmpeg.exe | Select-Object -First 1).FullName $d -Force; "
                  + "Remove-Item $z,$x -Recurse -Force\") "
                  + "& echo. & echo Listo. Cierra esta ventana y vuelve a MelriVan.",
        UseShellExecute = true,
      });
      // Only means the window opened, not that the install succeeded.
      return "ok";
    } catch (Exception e) {
      return "error: " + e.Message;
    }
  }

  /// <summary>Sin await: el JS de WebView2 no lo acepta como async.</summary>
  public static string Start(string rtspUrl, int width) {
    var id = Guid.NewGuid().ToString("N");
    var ffmpeg = FfmpegPath();
    if (ffmpeg.Length == 0) {
      Results[id] = "error: falta el componente de cámaras (ffmpeg). Instálalo desde Configuración → Cámaras.";
      return id;
    }
    Results[id] = "";
    Task.Run(() => Results[id] = Grab(ffmpeg, rtspUrl, width <= 0 ? 640 : width));
    return id;
  }

  /// <summary>
  /// An empty entry means still working and is kept; a finished result is removed on its first
  /// read.
  /// </summary>
  public static string Result(string id) {
    if (!Results.TryGetValue(id, out var r)) return "error: foto desconocida";
    // Un resultado ya listo se entrega una sola vez.
    if (r.Length > 0) Results.TryRemove(id, out _);
    return r;
  }

  // --- Fotos guardadas en la computadora ---

  public static string PhotosFolder() => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MelriVan", "Fotos de caja");

  public static string SavePhoto(string label, string base64) {
    try {
      var now = DateTime.Now;
      var dir = Path.Combine(PhotosFolder(), now.ToString("yyyy-MM"), now.ToString("dd"));
      Directory.CreateDirectory(dir);
      // Only letters, digits, spaces and hyphens reach the file name, so the label cannot add
      // folders or invalid characters.
      var safe = new string((label ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim();
      var path = Path.Combine(dir, now.ToString("HH-mm-ss") + (safe.Length > 0 ? " " + safe : "") + ".jpg");
      File.WriteAllBytes(path, Convert.FromBase64String(base64));
      return "ok:" + path;
    } catch (Exception e) { return "error: " + e.Message; }
  }

  static DateTime _lastPrune = DateTime.MinValue;

  /// <summary>Las fotos y vídeos se apilan y se lleva el disco entero: se borran los más viejos
  /// hasta volver al límite. Como mucho una vez cada diez minutos, salvo que se pida ya.</summary>
  public static string PhotosPrune(int maxMb, bool now) {
    try {
      // Zero or a negative limit means no limit.
      if (maxMb <= 0) return "{\"deleted\":0}";
      if (!now && (DateTime.UtcNow - _lastPrune).TotalMinutes < 10) return "{\"deleted\":0}";
      _lastPrune = DateTime.UtcNow;
      var root = new DirectoryInfo(PhotosFolder());
      if (!root.Exists) return "{\"deleted\":0}";
      var files = Media(root).OrderBy(f => f.LastWriteTimeUtc).ToList();   // el más viejo primero
      long total = files.Sum(f => f.Length);
      // For example 500 MB is 524,288,000 bytes.
      long limit = (long)maxMb * 1048576;
      int deleted = 0;
      foreach (var f in files) {
        if (total <= limit) break;
        // A file that cannot be deleted keeps counting toward the total, and the next oldest is
        // tried.
        try { var n = f.Length; f.Delete(); total -= n; deleted++; } catch { }
      }
      // Deepest paths first, so emptied day folders go before their month folder.
      foreach (var dir in root.GetDirectories("*", SearchOption.AllDirectories).OrderByDescending(x => x.FullName.Length))
        try { if (!dir.EnumerateFileSystemInfos().Any()) dir.Delete(); } catch { }
      // Invariant culture keeps a dot as the decimal mark, so the JSON stays valid under a Spanish
      // locale.
      return "{\"deleted\":" + deleted + ",\"mb\":" + (total / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "}";
    } catch (Exception e) { return "{\"deleted\":0,\"error\":" + Bridge.Json(e.Message) + "}"; }
  }

  public static string OpenPhotosFolder() {
    try {
      Directory.CreateDirectory(PhotosFolder());
      Process.Start(new ProcessStartInfo { FileName = PhotosFolder(), UseShellExecute = true });
      return "ok";
    } catch (Exception e) { return "error: " + e.Message; }
  }

  static System.Collections.Generic.IEnumerable<FileInfo> Media(DirectoryInfo d) =>
      d.GetFiles("*.jpg", SearchOption.AllDirectories).Concat(d.GetFiles("*.mp4", SearchOption.AllDirectories));

  // --- Vídeo: unos segundos de la cámara ---

  /// <summary>Sin await: el JS de WebView2 no lo acepta como async.</summary>
  public static string ClipStart(string rtspUrl, string label, int seconds) {
    var id = Guid.NewGuid().ToString("N");
    var ffmpeg = FfmpegPath();
    if (ffmpeg.Length == 0) {
      Results[id] = "error: falta el componente de cámaras (ffmpeg).";
      return id;
    }
    Results[id] = "";
    // Clip length is clamped to 3–30 seconds.
    var secs = Math.Max(3, Math.Min(30, seconds));
    Task.Run(() => Results[id] = Record(ffmpeg, rtspUrl, label, secs));
    return id;
  }

  static string Record(string ffmpeg, string url, string label, int secs) {
    var pre = Precheck(url);
    if (pre != null) return "error: " + pre;
    var now = DateTime.Now;
    var dir = Path.Combine(PhotosFolder(), now.ToString("yyyy-MM"), now.ToString("dd"));
    Directory.CreateDirectory(dir);
    var safe = new string((label ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()).Trim();
    var path = Path.Combine(dir, now.ToString("HH-mm-ss") + (safe.Length > 0 ? " " + safe : "") + ".mp4");
    const string quiet = "-hide_banner -loglevel error";
    var prefix = (url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) ? "-rtsp_transport tcp " : "")
               + quiet + " -i \"" + url.Replace("\"", "") + "\" -t " + secs + " -an ";
    // Primero se adapta y comprime; si eso falla, se copia el stream tal cual.
    foreach (var variant in new[] {
      "-vf scale=640:-2 -r 10 -c:v libx264 -preset veryfast -crf 30 -pix_fmt yuv420p",
      "-c:v copy" }) {
      // Allows 25 s beyond the clip for connecting and encoding: a 10 s clip gets 35,000 ms.
      var err = Run(ffmpeg, prefix + variant + " -movflags +faststart -y \"" + path + "\"", (secs + 25) * 1000);
      // Files of 5000 bytes or less are treated as failed and deleted before the next variant.
      if (File.Exists(path) && new FileInfo(path).Length > 5000) return "ok:" + path;
      try { File.Delete(path); } catch { }
      // After a timeout the copy variant would only wait again, so it stops here.
      if (err == "timeout") return "error: la cámara no mandó el vídeo a tiempo.";
    }
    return "error: la cámara no mandó el vídeo.";
  }

  static string Run(string exe, string args, int timeoutMs) {
    try {
      using var p = new Process();
      p.StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
      p.Start();
      // Standard error is drained while waiting; otherwise a full pipe could block ffmpeg until
      // the timeout.
      var err = p.StandardError.ReadToEndAsync();
      if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return "timeout"; }
      return err.Wait(1000) ? err.Result : "";
    } catch (Exception e) { return e.Message; }
  }

  /// <summary>El vídeo viaja en trozos de hasta 2 MB en base64. Solo se leen vídeos
  /// de la carpeta de fotos o los que el grabador reconoce como suyos.</summary>
  public static string ClipChunk(string path, long offset, int length) {
    try {
      var full = Path.GetFullPath(path ?? "");
      // The trailing separator keeps a sibling folder whose name merely starts the same from
      // passing the prefix test.
      if ((!full.StartsWith(Path.GetFullPath(PhotosFolder()) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
          || !full.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) && !Recorder.IsMine(full)) return "error: solo vídeos de las carpetas de MelriVan";
      if (!File.Exists(full)) return "error: el vídeo ya no está (se borró por el límite de espacio)";
      using var fs = File.OpenRead(full);
      // An empty string marks the end: a 5 MB video read in 2 MB pieces takes three calls, and the
      // fourth returns "".
      if (offset >= fs.Length) return "";
      fs.Seek(offset, SeekOrigin.Begin);
      // At least one byte and at most 2 MB per call, whatever length the page asks for.
      var buf = new byte[Math.Max(1, Math.Min(length, 2 * 1024 * 1024))];
      int n = fs.Read(buf, 0, buf.Length);
      return Convert.ToBase64String(buf, 0, n);
    } catch (Exception e) { return "error: " + e.Message; }
  }

  /// <summary>Total de lo guardado: cantidad de fotos y vídeos y sus MB.</summary>
  public static string PhotosUsage() {
    try {
      var root = new DirectoryInfo(PhotosFolder());
      if (!root.Exists) return "{\"files\":0,\"mb\":0}";
      var mine = Media(root).ToArray();
      double mb = mine.Sum(f => f.Length) / 1048576.0;
      return "{\"files\":" + mine.Length + ",\"mb\":" + mb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "}";
    } catch { return "{\"files\":0,\"mb\":0}"; }
  }

  // --- Buscar la cámara en la red ---
  // Se prueba puerto a puerto: RTSP (554) y el puerto del cliente EZVIZ (8000).
  // `Camera.Precheck` explica en español lo que pasó.

  static (IPAddress ip, IPAddress mask)[] LocalNets() =>
      NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))
        .Select(a => (a.Address, a.IPv4Mask ?? IPAddress.Parse("255.255.255.0"))).ToArray();

  static uint ToUint(IPAddress a) { var b = a.GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
  static IPAddress FromUint(uint v) => new(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });

  /// <summary>Prueba un puerto: "open", "refused" (la máquina está pero no habla RTSP) o "silent" (nada que ver responde).</summary>
  static async Task<string> Probe(string host, int port, int ms) {
    using var c = new TcpClient();
    try {
      var t = c.ConnectAsync(host, port);
      // On timeout the pending connect is abandoned; disposing the client ends it.
      if (await Task.WhenAny(t, Task.Delay(ms)) != t) return "silent";
      await t;
      return "open";
    } catch (Exception e) when ((e is SocketException se ? se : e.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionRefused) {
      return "refused";
    } catch { return "silent"; }
  }

  static bool Pings(string host) {
    try { using var pg = new Ping(); return pg.Send(host, 1200)?.Status == IPStatus.Success; } catch { return false; }
  }

  /// <summary>Antes del ffmpeg, que tarda minutos en rendirse ante un candado del router.
  /// null = adelante; si no, el motivo para el chat.</summary>
  internal static string Precheck(string url) {
    Uri u;
    try { u = new Uri(url); } catch { return null; }
    var host = u.Host;
    // Uri reports -1 for an rtsp URL without an explicit port, so the RTSP default is used.
    var port = u.Port > 0 ? u.Port : 554;
    // Host names and IPv6 are not checked here; ffmpeg is started directly.
    if (!IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return null;

    // Blocking wait is acceptable because Precheck only runs inside Task.Run work.
    var quick = Probe(host, port, 3000).GetAwaiter().GetResult();
    if (quick == "open") return null;
    var nets = LocalNets();
    // The subnet message is skipped when no local IPv4 network is known.
    if (nets.Any(n => (ToUint(n.ip) & ToUint(n.mask)) == (ToUint(ip) & ToUint(n.mask))) == false && nets.Length > 0)
      return "esta computadora está en la red " + string.Join(" / ", nets.Select(n => n.ip)) + " y la cámara que escribiste (" + host + ") está en otra red. Revisa la IP o pulsa «Buscar cámaras en mi wifi».";
    // A refusal or a ping reply means a device is there, so the advice is about enabling RTSP
    // rather than about reaching the network.
    if (quick == "refused" || Pings(host))
      return "hay un equipo en " + host + " pero no tiene abierto el video (RTSP, puerto " + port + "). En la app EZVIZ: cámara → ⚙ → busca «RTSP» o «Servicio local» y actívalo. Si no es la cámara, pulsa «Buscar cámaras en mi wifi».";
    return "nada contesta en " + host + ". Si en el router la cámara aparece con esa IP, la red no la deja hablar con esta computadora: 1) en la app EZVIZ: cámara → ⚙ → activa «RTSP» o «Servicio local / LAN» (con eso apagado algunas cámaras no contestan nada); 2) en el router: la cámara no debe estar en la red de invitados y el «aislamiento AP / de clientes» debe estar apagado; 3) la computadora debe estar en ese mismo router. Si la IP no es esa, pulsa «Buscar cámaras en mi wifi».";
  }

  /// <summary>Sin await: el JS de WebView2 no lo acepta como async.</summary>
  public static string ScanStart() {
    var id = Guid.NewGuid().ToString("N");
    Results[id] = "";
    _ = Task.Run(async () => { try { Results[id] = "ok:" + await Scan(); } catch (Exception ex) { Results[id] = "error: " + ex.Message; } });
    return id;
  }

  static async Task<string> Scan() {
    var nets = LocalNets();
    var mine = new System.Collections.Generic.HashSet<uint>(nets.Select(n => ToUint(n.ip)));
    var targets = new System.Collections.Generic.List<uint>();
    foreach (var (ip, mask) in nets) {
      var m = ToUint(mask); if (~m > 1023) m = 0xFFFFFC00;      // barre como mucho 1022 vecinos
      var netu = ToUint(ip) & m; var last = netu | ~m;
      for (uint a = netu + 1, end = last - 1; a <= end && a > 0; a++) { if (!mine.Contains(a)) targets.Add(a); }
    }
    var found = new ConcurrentBag<string>();
    var gate = new SemaphoreSlim(128);
    // Distinct drops addresses shared by two interfaces on the same network; at most 128 hosts are
    // probed at once.
    await Task.WhenAll(targets.Distinct().Select(async v => {
      await gate.WaitAsync();
      try {
        var host = FromUint(v).ToString();
        // Ports are tried one after the other, so each silent host costs about 1.2 s.
        var rtsp = await Probe(host, 554, 700);
        var sdk = await Probe(host, 8000, 500);              // puerto del cliente EZVIZ
        if (rtsp == "open" || sdk == "open")
          found.Add("{\"ip\":\"" + host + "\",\"rtsp\":" + (rtsp == "open" ? "true" : "false") + ",\"sdk\":" + (sdk == "open" ? "true" : "false") + "}");
      } finally { gate.Release(); }
    }));
    var sb = new System.Text.StringBuilder("{\"mine\":[");
    sb.Append(string.Join(",", nets.Select(n => "\"" + n.ip + "\"")));
    // Sorted so repeated scans list cameras in the same order.
    sb.Append("],\"found\":[").Append(string.Join(",", found.OrderBy(x => x))).Append("]}");
    return sb.ToString();
  }

  static string Grab(string ffmpeg, string url, int width) {
    var pre = Precheck(url);
    if (pre != null) return "error: " + pre;
    // Primero el fotograma clave (rápido); si la cámara no marca clave, se prueba con todo el stream.
    var r = GrabOnce(ffmpeg, url, width, true, 8000);
    return r.StartsWith("ok:") ? r : GrabOnce(ffmpeg, url, width, false, 15000);
  }

  static string GrabOnce(string ffmpeg, string url, int width, bool keyframe, int timeoutMs) {
    var tcp = url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) ? "-rtsp_transport tcp " : "";
    var args = tcp + "-hide_banner -loglevel error " + (keyframe ? "-skip_frame nokey " : "")
               + "-i \"" + url.Replace("\"", "") + "\" -frames:v 1 -vf scale=" + width + ":-2 -q:v 6 -f image2 -c:v mjpeg pipe:1";
    try {
      using var p = new Process();
      p.StartInfo = new ProcessStartInfo(ffmpeg, args) {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
      };
      p.Start();
      var err = p.StandardError.ReadToEndAsync();
      var ms = new MemoryStream();
      // Output and errors are read concurrently for the same reason as in Run.
      var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
      if (!p.WaitForExit(timeoutMs)) {
        try { p.Kill(); } catch { }
        return "error: la cámara está en esa dirección pero no mandó la imagen en " + (timeoutMs / 1000) + " segundos. Revisa el código de verificación (6 letras de la etiqueta) o prueba la otra marca de la lista.";
      }
      copy.Wait(2000);
      // Anything of 1000 bytes or less is not taken as an image.
      if (ms.Length > 1000) return "ok:" + Convert.ToBase64String(ms.ToArray());
      var msg = err.Wait(1000) ? err.Result : "";
      return "error: " + Explain(msg);
    } catch (Exception e) { return "error: " + e.Message; }
  }

  /// <summary>Traduce los errores de ffmpeg a español llano.</summary>
  private static string Explain(string err) {
    // Order matters: an authorisation failure is reported before the more general "not found"
    // match.
    var e = err.ToLowerInvariant();
    if (e.Contains("401") || e.Contains("unauthorized")) return "usuario o código de la cámara incorrecto.";
    if (e.Contains("connection refused") || e.Contains("10061")) return "la cámara rechazó la conexión: puede que tenga apagada la opción RTSP.";
    if (e.Contains("timed out") || e.Contains("10060") || e.Contains("no route")) return "no se encontró la cámara en esa dirección.";
    if (e.Contains("404") || e.Contains("not found")) return "la cámara no tiene esa ruta de video; prueba otra marca en la lista.";
    // Otherwise the last ffmpeg line is shown as it came.
    var last = err.Trim().Split('\n').LastOrDefault() ?? "";
    return last.Length > 0 ? last.Trim() : "no llegó imagen de la cámara.";
  }
}
