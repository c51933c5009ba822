/*
 * Presents the program's parts to the page as one COM-visible object; AutoDual gives script a dual
 * interface, so each public member can be called by name with strings, numbers and booleans. Each
 * call goes unchanged to a static part or to the window. Slow jobs come in pairs: a start call
 * answers at once with an id or "ok", and a second call is polled for the outcome (CameraStart and
 * CameraResult, AiAsk and AiResult, UpdateCheck and UpdateStatus). Json is the only logic of its
 * own here.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace MelriVan.Windows {

  // El objeto que la página ve como MelriVanWindows: cada miembro pasa la llamada a su parte y
  // devuelve su respuesta tal cual ("ok", "error: …", un id o un texto JSON).
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public sealed class Bridge {
    /// <summary>
    /// Taken once, when the class is first used, from the version stamped on this assembly.
    /// </summary>
    public static readonly string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    readonly MainForm _form;

    internal Bridge(MainForm form, CoreWebView2 core) { _form = form; }

    // Un texto como literal de JSON, con sus comillas.
    public static string Json(string s) {
      var sb = new StringBuilder("\"");
      foreach (var c in s ?? "") {
        if (c == '"' || c == '\\') sb.Append('\\').Append(c);
        else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
        else sb.Append(c);
      }
      return sb.Append('"').ToString();
    }

    // --- Ventana ---
    public void Fullscreen(bool on) { _form.SetFullscreen(on); }

    // --- Impresora ---
    public string Print(string printer, string base64, string docName) {
      // The base64 is decoded before the printer is touched, so bad base64 also ends here as
      // "error: " plus the exception's message, and nothing is thrown to the page.
      try { RawPrinter.Send(printer, Convert.FromBase64String(base64), docName); return "ok"; }
      catch (Exception e) { return "error: " + e.Message; }
    }

    // --- Cámaras ---
    public string CameraStart(string url, int width) { return Camera.Start(url, width); }
    public string CameraResult(string id) { return Camera.Result(id); }
    public string SavePhoto(string label, string base64) { return Camera.SavePhoto(label, base64); }
    public string PhotosPrune(int maxMb, bool now) { return Camera.PhotosPrune(maxMb, now); }
    public string PhotosUsage() { return Camera.PhotosUsage(); }
    public string OpenPhotosFolder() { return Camera.OpenPhotosFolder(); }
    public string ClipStart(string url, string label, int seconds) { return Camera.ClipStart(url, label, seconds); }
    public string ClipChunk(string path, long offset, int length) { return Camera.ClipChunk(path, offset, length); }
    public string ScanStart() { return Camera.ScanStart(); }
    public string InstallFfmpeg() { return Camera.InstallFfmpeg(); }
    public string FfmpegPath() { return Camera.FfmpegPath(); }

    // --- Grabación continua ---
    public string RecordStart(string cam, string url, int maxGb) { return Recorder.Start(cam, url, maxGb); }
    public string RecordStop(string cam) { return Recorder.Stop(cam); }
    public string RecordStatus(string cam) { return Recorder.Status(cam); }
    public string RecordDays(string cam) { return Recorder.Days(cam); }
    public string RecordList(string cam, string day) { return Recorder.List(cam, day); }
    public string RecordCut(string file, double startSec, double seconds) { return Recorder.Cut(file, startSec, seconds); }

    // --- IA de esta computadora ---
    public string AiInfo() { return LocalAi.Info(); }
    public string AiInstall(string model) { return LocalAi.Install(model); }
    public string AiRemove(string model) { return LocalAi.Remove(model); }
    public string AiAsk(string model, string requestJson) { return LocalAi.Ask(model, requestJson); }
    public string AiResult(string id) { return LocalAi.Result(id); }
    public string AiOpenFolder() { return LocalAi.OpenFolder(); }

    // --- Actualizaciones ---
    public string UpdateCheck() { _ = Updater.CheckAsync(_form.AppUrl); return "ok"; }
    public string UpdateStatus() {
      return "{\"state\":" + Json(Updater.State) + ",\"error\":" + Json(Updater.LastError) + ",\"pending\":" + Json(Updater.Pending()) + "}";
    }
  }
}
