/*
 * Starts the app from a single executable. It extracts the embedded WebView2 libraries into a
 * per-version folder, hooks assembly resolution to that folder, and applies any downloaded update.
 * Only after all of that does it create the window, whose type needs those assemblies. When the
 * window closes, AudioMonitor and LocalAi are stopped.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows.Forms;

namespace MelriVan.Windows {

  // El programa es UN archivo .exe. Las dos DLL de WebView2 y el cargador nativo van incrustados
  // y se sacan a %LOCALAPPDATA% en la primera ejecución.
  static class Program {
    /// <summary>
    /// The assembly version is part of the path, so each build extracts its own copies instead of
    /// reusing another build's DLLs.
    /// </summary>
    internal static readonly string LibDir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "MelriVan", "lib", Assembly.GetExecutingAssembly().GetName().Version.ToString());

    [STAThread]
    static void Main(string[] args) {
      Unpack();
      // Runs when the runtime cannot find an assembly: it looks for a same-named DLL in LibDir,
      // and returning null lets the normal load failure proceed.
      AppDomain.CurrentDomain.AssemblyResolve += (_, e) => {
        var name = new AssemblyName(e.Name).Name + ".dll";
        var path = Path.Combine(LibDir, name);
        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
      };
      // Una actualización bajada de MelriVan se aplica aquí, antes de abrir la página.
      if (Updater.ApplyPending()) return;
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Run(args);
    }

    // Sin inlining: la ventana (y con ella WebView2) se carga recién aquí, cuando Main ya
    // enganchó la búsqueda de las DLL.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run(string[] args) { Application.Run(new MainForm(args)); AudioMonitor.Stop(); LocalAi.Stop(); }

    static void Unpack() {
      Directory.CreateDirectory(LibDir);
      var self = Assembly.GetExecutingAssembly();
      // Only the native loader differs by architecture. Its resource name carries an x64. or x86.
      // prefix.
      var arch = Environment.Is64BitProcess ? "x64." : "x86.";
      foreach (var want in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", arch + "WebView2Loader.dll" }) {
        // The prefix is stripped on disk, e.g. "x64.WebView2Loader.dll" is written as
        // "WebView2Loader.dll".
        var dest = Path.Combine(LibDir, want.StartsWith(arch) ? want.Substring(arch.Length) : want);
        if (File.Exists(dest)) continue;        // la versión del programa es parte del nombre de la carpeta
        using (var src = self.GetManifestResourceStream(want)) {
          // A resource that is not embedded is skipped without error.
          if (src == null) continue;
          using (var outp = File.Create(dest)) src.CopyTo(outp);
        }
      }
    }
  }
}
