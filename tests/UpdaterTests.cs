/*
 * Checks the updater against a test site: which version.txt and exe it downloads and keeps, and
 * how a pending newer version is applied at the next start by a cmd script. Checked ties the
 * site's request log to the end of a check, so each step sees a finished check.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MelriVan.Windows.Tests {

  public class UpdaterTests {
    /// <summary>
    /// Zero bytes of the given size with 'M' and 'Z' first; a different first byte gives a file the
    /// updater must not keep.
    /// </summary>
    static byte[] Exe(int size, byte first = (byte)'M') { var b = new byte[size]; b[0] = first; b[1] = (byte)'Z'; return b; }

    static void Offer(Site site, string version, byte[] exe) {
      site.Put("downloads/windows-version.txt", System.Text.Encoding.ASCII.GetBytes(version + "\n"));
      site.Put("downloads/MelriVan-Windows.exe", exe);
    }

    // Espera a que el sitio haya servido `file` n veces y a que la comprobación termine.
    static void Checked(App app, Site site, string file, int n) {
      App.Eventually(() => site.Log.Count(l => l.Contains("GET /downloads/" + file)) >= n, "no se pidió " + file);
      app.Until("MelriVanWindows.UpdateStatus()", r => r.StartsWith("{\"state\":\"\""));
    }

    [Fact]
    public void OpeningTheWindowDownloadsANewerVersion() {
      using (var site = Site.Start()) {
        Offer(site, "9.9.9", Exe(300000));
        using (var app = new App(site.Url)) {
          Assert.Equal("{\"state\":\"\",\"error\":\"\",\"pending\":\"9.9.9\"}", app.Until("MelriVanWindows.UpdateStatus()", r => r.Contains("9.9.9")));
          Assert.Equal(Exe(300000), File.ReadAllBytes(app.LocalData("update", "MelriVan-new.exe")));
          Assert.Equal("9.9.9", File.ReadAllText(app.LocalData("update", "version.txt")));
        }
      }
    }

    [Fact]
    public void OnlyANewerWholeExeIsKept() {
      using (var site = Site.Start()) {
        Offer(site, "1.0.0", Exe(300000));
        using (var app = new App(site.Url)) {
          // 1.0.0 is not newer, so the check stops after the version file.
          Checked(app, site, "windows-version.txt", 1);
          // One byte short of 300000: downloaded, but not kept.
          Offer(site, "9.9.9", Exe(299999));
          Assert.Equal("ok", app.Call("MelriVanWindows.UpdateCheck()"));
          Checked(app, site, "MelriVan-Windows.exe", 1);
          Offer(site, "9.9.9", Exe(300000, (byte)'X'));
          app.Call("MelriVanWindows.UpdateCheck()");
          Checked(app, site, "MelriVan-Windows.exe", 2);
          // Neither the short file nor the one with the wrong first byte left anything in the
          // update folder.
          Assert.Empty(Directory.GetFiles(app.LocalData("update")));
          Offer(site, "9.9.9", Exe(300000));
          app.Call("MelriVanWindows.UpdateCheck()");
          app.Until("MelriVanWindows.UpdateStatus()", r => r.Contains("\"pending\":\"9.9.9\""));
        }
      }
    }

    [Fact]
    public void APendingNewerVersionIsAppliedAtTheNextStart() {
      var home = App.NewHome();
      var dir = Path.Combine(home, ".local", "share", "MelriVan", "update");
      Directory.CreateDirectory(dir);
      File.WriteAllBytes(Path.Combine(dir, "MelriVan-new.exe"), Exe(300000));
      File.WriteAllText(Path.Combine(dir, "version.txt"), "9.9.9");
      using (var app = new App("http://127.0.0.1:1/", home)) {
        // With a newer version pending, the app must exit within 30 seconds instead of opening the
        // window, leaving update.cmd behind.
        Assert.True(app.Proc.WaitForExit(30000), "abrió la ventana");
        var script = File.ReadAllText(Path.Combine(dir, "update.cmd"));
        // The script waits on this process's id, copies the new exe with copy /y and starts a
        // program.
        Assert.Contains("\"PID eq " + app.Proc.Id + "\"", script);
        Assert.Contains("copy /y \"" + Path.Combine(dir, "MelriVan-new.exe") + "\" \"", script);
        Assert.Contains("start \"\" \"", script);
        App.Eventually(() => File.Exists(Path.Combine(home, "stubs.log")), "no se llamó a cmd.exe");
        Assert.Equal("cmd.exe /c " + Path.Combine(dir, "update.cmd") + "\n", File.ReadAllText(Path.Combine(home, "stubs.log")));
      }
      // Now the pending version is not newer, so the app starts normally and deletes the leftover
      // exe.
      File.WriteAllText(Path.Combine(dir, "version.txt"), "1.0.0");
      using (var app = new App("http://127.0.0.1:1/", home)) {
        Assert.StartsWith("{\"state\":", app.Call("MelriVanWindows.UpdateStatus()"));
        Assert.False(File.Exists(Path.Combine(dir, "MelriVan-new.exe")));
      }
    }
  }
}
