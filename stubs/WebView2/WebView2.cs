// SUPLENTE de Microsoft.Web.WebView2 (el control WebView2 y su motor de Edge) para correr fuera de
// Windows, donde el motor no existe. No es un navegador: carga la página por HTTP sólo para leer su
// <title>, y en lugar del JavaScript de la página lee líneas de la entrada estándar:
//   Objeto.Miembro(arg, …)  llama al objeto de AddHostObjectToScript (argumentos en JSON)
//   navigate URL            un enlace seguido en la página
//   open URL                window.open / target=_blank
// Cada respuesta sale en su propia línea de la salida estándar; al terminar la entrada se cierra
// la ventana, como lo haría el usuario. Mismos espacios de nombres y firmas que el paquete real,
// sólo con lo que usa MainForm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {

  public class WebView2RuntimeNotFoundException : Exception { }

  public class CoreWebView2Environment {
    public static void SetLoaderDllFolderPath(string folderPath) { }
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public class CoreWebView2Settings {
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-suplente";
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Handled { get; set; }
  }

  public class CoreWebView2 {
    readonly Control _view;
    readonly Dictionary<string, object> _hosts = new Dictionary<string, object>();
    string _uri;

    internal CoreWebView2(Control view) {
      _view = view;
      new Thread(ReadInput) { IsBackground = true }.Start();
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string DocumentTitle { get; private set; } = "";
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<object> DocumentTitleChanged;

    public void AddHostObjectToScript(string name, object rawObject) { _hosts[name] = rawObject; }
    public void Navigate(string uri) { if (Starting(uri)) Task.Run(() => Load(uri)); }
    public void Reload() { if (_uri != null) Task.Run(() => Load(_uri)); }

    // NavigationStarting, en el hilo de la ventana; false si alguien la canceló.
    bool Starting(string uri) {
      var e = new CoreWebView2NavigationStartingEventArgs(uri);
      NavigationStarting?.Invoke(this, e);
      return !e.Cancel;
    }

    // Baja la página y toma su <title>.
    string Load(string uri) {
      try {
        string html;
        using (var c = new WebClient { Encoding = Encoding.UTF8 }) {
          c.Headers[HttpRequestHeader.UserAgent] = Settings.UserAgent;
          html = c.DownloadString(uri);
        }
        _uri = uri;
        var title = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim());
        _view.Invoke((Action)(() => { DocumentTitle = title; DocumentTitleChanged?.Invoke(this, null); }));
        return "ok";
      } catch (Exception e) { return "error: " + e.Message; }
    }

    void ReadInput() {
      string line;
      while ((line = Console.ReadLine()) != null) {
        line = line.Trim();
        if (line.Length == 0) continue;
        string answer;
        try { answer = Run(line); } catch (Exception e) { answer = "exception: " + e.GetBaseException().Message; }
        Console.WriteLine(answer);
      }
      try { _view.BeginInvoke((Action)(() => _view.FindForm()?.Close())); } catch { }
    }

    string Run(string line) {
      if (line.StartsWith("navigate ")) {
        var uri = line.Substring(9).Trim();
        return (bool)_view.Invoke((Func<bool>)(() => Starting(uri))) ? Load(uri) : "cancelled";
      }
      if (line.StartsWith("open ")) {
        var e = new CoreWebView2NewWindowRequestedEventArgs(line.Substring(5).Trim());
        _view.Invoke((Action)(() => NewWindowRequested?.Invoke(this, e)));
        return e.Handled ? "ok" : "not handled";
      }
      var m = Regex.Match(line, @"^(\w+)\.(\w+)\((.*)\)\s*;?$");
      object host;
      if (!m.Success || !_hosts.TryGetValue(m.Groups[1].Value, out host)) return "exception: no se entiende «" + line + "»";
      var args = new JavaScriptSerializer().Deserialize<object[]>("[" + m.Groups[3].Value + "]");
      var method = host.GetType().GetMethods().FirstOrDefault(x => x.Name == m.Groups[2].Value && x.GetParameters().Length == args.Length);
      if (method == null) return "exception: " + m.Groups[1].Value + " no tiene " + m.Groups[2].Value + " con " + args.Length + " argumentos";
      var ps = method.GetParameters();
      var values = args.Select((a, i) => a == null ? null : Convert.ChangeType(a, ps[i].ParameterType, CultureInfo.InvariantCulture)).ToArray();
      var result = _view.Invoke((Func<object>)(() => method.Invoke(host, values)));
      return method.ReturnType == typeof(void) ? "undefined" : result == null ? "null" : result.ToString();
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;

  public class WebView2 : Control {
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
      return Task.CompletedTask;
    }
  }
}
