/*
 * Picks the app's address from the command line, then from a saved file.
 */
using System;
using System.IO;

namespace MelriVan.Windows {
  static class Settings {
    // La dirección de la página: la de --url= en la línea de comandos o, si no, la guardada
    // en %LOCALAPPDATA%\MelriVan\url.txt.
    public static string AppUrl(string[] args) {
      // The first --url= argument wins and is returned as written. The saved file counts only when
      // it holds an absolute URI, and null means neither source applies.
      foreach (var a in args) if (a.StartsWith("--url=", StringComparison.OrdinalIgnoreCase)) return a.Substring(6);
      var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriVan", "url.txt");
      if (File.Exists(file)) {
        var u = File.ReadAllText(file).Trim();
        if (Uri.TryCreate(u, UriKind.Absolute, out _)) return u;
      }
      return null;
    }
  }
}
