/*
 * Creates a desktop shortcut to the running executable on the first run, through late-bound calls
 * on the WScript.Shell COM object. It then writes a flag file so the attempt is made only once.
 * Every failure is swallowed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace MelriVan.Windows {

  // Cuando se baja el programa suelto, la primera vez se crea el acceso directo del escritorio.
  static class Shortcut {
    public static void EnsureOnce() {
      try {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriVan");
        var flag = Path.Combine(dir, "desktop-icon.txt");
        // The flag decides, not the shortcut, so a shortcut deleted later is not recreated.
        if (File.Exists(flag)) return;                       // ya se hizo una vez
        Directory.CreateDirectory(dir);
        var desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MelriVan.lnk");
        // An existing shortcut with this name is left untouched, but the flag is still written.
        if (!File.Exists(desk)) {
          var t = Type.GetTypeFromProgID("WScript.Shell");
          // Without the COM class the method returns before writing the flag, so the next start
          // tries again.
          if (t == null) return;
          var sh = Activator.CreateInstance(t);
          var link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { desk });
          var lt = link.GetType();
          var exe = Application.ExecutablePath;
          lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
          lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(exe) });
          // ",0" selects the first icon inside the executable.
          lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
          lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "MelriVan para Windows (caja, impresora y cámaras)" });
          lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        File.WriteAllText(flag, DateTime.Now.ToString("s"));
      } catch { /* el acceso directo no bloquea nada */ }
    }
  }
}
