/*
 * Hosts the web app in a maximized window through an embedded WebView2 control and gives page
 * script a bridge object for acting on the window. The constructor resolves the start address and
 * wires key handling. On Load, StartAsync creates the browser, and only after that are the update
 * check and desktop shortcut started. Navigation is split by host: pages on the app's host stay
 * inside the window, and every other address goes to the default browser. F11 toggles borderless
 * fullscreen and Ctrl+F5 reloads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelriVan.Windows {

  // Ventana del negocio + la cara del bridge que habla la página.
  sealed class MainForm : Form {
    const string DefaultUrl = "https://tienda-demo.example/";
    readonly Uri _appUrl;
    readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
    FormWindowState _before = FormWindowState.Maximized;
    bool _fullscreen;

    internal Uri AppUrl { get { return _appUrl; } }

    public MainForm(string[] args) {
      _appUrl = new Uri(Settings.AppUrl(args) ?? DefaultUrl);
      Text = "MelriVan para Windows";
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
      MinimumSize = new Size(900, 600);
      WindowState = FormWindowState.Maximized;
      BackColor = Color.FromArgb(242, 242, 247);
      // KeyPreview sends key presses to OnKey before the child controls receive them.
      KeyPreview = true;
      KeyDown += OnKey;
      Controls.Add(_web);
      // StartAsync is awaited so the browser exists first. The update check is started but not
      // awaited, so it never delays the window.
      Load += async (_, __) => { await StartAsync(); _ = Updater.CheckAsync(_appUrl); Shortcut.EnsureOnce(); };
    }

    async Task StartAsync() {
      try {
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriVan", "WebView2");
        // The native loader is taken from the folder Program unpacks it into.
        CoreWebView2Environment.SetLoaderDllFolderPath(Program.LibDir);
        // Browser profile data lives under the user's local app data, so cookies and storage
        // persist between runs wherever the executable sits.
        var env = await CoreWebView2Environment.CreateAsync(null, data);
        await _web.EnsureCoreWebView2Async(env);
      } catch (WebView2RuntimeNotFoundException) {
        if (MessageBox.Show(
              "Falta el componente gratuito de Microsoft «WebView2» (viene con Microsoft Edge).\n\n¿Abrir la página de descarga?",
              "MelriVan", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
          OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        Close();
        return;
      }
      var core = _web.CoreWebView2;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = true;
      core.Settings.IsZoomControlEnabled = true;
      // The appended marker and version let the page tell that it runs inside this window.
      core.Settings.UserAgent = core.Settings.UserAgent + " MelriVanWindows/" + Bridge.AppVersion;
      // Page script reaches the bridge under this name; the bridge gets the form and the core.
      core.AddHostObjectToScript("MelriVanWindows", new Bridge(this, core));
      // Los enlaces que abren otra ventana: los de la app se abren aquí, los demás en el navegador.
      core.NewWindowRequested += (_, e) => { e.Handled = true; if (IsAppUrl(e.Uri)) core.Navigate(e.Uri); else OpenExternal(e.Uri); };
      // Los enlaces normales que salen de la app: al navegador, nunca dentro de ella.
      core.NavigationStarting += (_, e) => {
        // about: and data: addresses have no host, so without this exception they would be
        // cancelled and handed to the shell.
        if (IsAppUrl(e.Uri) || e.Uri.StartsWith("about:") || e.Uri.StartsWith("data:")) return;
        e.Cancel = true; OpenExternal(e.Uri);
      };
      core.DocumentTitleChanged += (_, __) => Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "MelriVan para Windows" : "MelriVan para Windows · " + core.DocumentTitle;
      core.Navigate(_appUrl.ToString());
    }

    /// <summary>
    /// Only the host is compared, ignoring case, so any scheme, port or path on that host counts as
    /// the app. Relative or unparseable strings never match.
    /// </summary>
    bool IsAppUrl(string uri) {
      Uri u;
      return Uri.TryCreate(uri, UriKind.Absolute, out u) && string.Equals(u.Host, _appUrl.Host, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Shell execution opens the address with its registered handler. Failures are swallowed so a
    /// bad link cannot break the navigation handlers.
    /// </summary>
    internal static void OpenExternal(string uri) { try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { } }

    void OnKey(object sender, KeyEventArgs e) {
      if (e.KeyCode == Keys.F11) { SetFullscreen(!_fullscreen); e.Handled = true; }
      else if (e.KeyCode == Keys.F5 && e.Control) { _web.CoreWebView2?.Reload(); e.Handled = true; }
    }
    /// <summary>
    /// The early return keeps a repeated call from overwriting _before. Passing through Normal
    /// before Maximized makes the window maximize again with the new borderless style.
    /// </summary>
    internal void SetFullscreen(bool on) {
      if (on == _fullscreen) return;
      _fullscreen = on;
      if (on) { _before = WindowState; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; }
      else { FormBorderStyle = FormBorderStyle.Sizable; WindowState = _before; }
    }
  }
}
