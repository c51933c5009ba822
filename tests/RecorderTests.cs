/*
 * Tests continuous recording through the bridge: starting and stopping against the RTSP stub, the
 * status JSON while recording or retrying, listing saved pieces by day, and cutting a stretch into
 * a clip. Pieces are named by their start time in Grabaciones/<cam> under the test home, and
 * ffprobe checks that a file really plays.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MelriVan.Windows.Tests {

  public class RecorderTests {
    // Segundos de vídeo que ffprobe lee del archivo (0 si no se puede reproducir).
    static double Seconds(string mp4) {
      var s = App.Run("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + mp4 + "\"").Trim();
      double d;
      // Parsed with the invariant culture, so "3.04" reads the same under any locale; output that
      // cannot be parsed gives 0.
      return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    [Fact]
    public void RecordingCutsTheStreamIntoPiecesAndStopsWithAPlayableFile() {
      using (var cam = FakeCamera.Start())
      using (var app = new App("http://127.0.0.1:1/")) {
        Assert.Equal("ok", app.Call("MelriVanWindows.RecordStart(\"caja\", \"" + cam.Url + "\", 1)"));
        // Waits for the first piece before reading since, which must be a non-zero number, with
        // 0.00 GB written so far.
        var status = app.Until("MelriVanWindows.RecordStatus(\"caja\")", r => r.Contains("\"recording\":true") && r.Contains("\"pieces\":1"));
        Assert.Matches("\"since\":[1-9][0-9]+,\"gb\":0\\.00,", status);
        var since = Regex.Match(status, "\"since\":\\d+").Value;
        // A second RecordStart on a camera that is already recording answers "ok" and keeps the
        // same since, so it does not restart.
        Assert.Equal("ok", app.Call("MelriVanWindows.RecordStart(\"caja\", \"" + cam.Url + "\", 1)"));
        Assert.Contains(since, app.Call("MelriVanWindows.RecordStatus(\"caja\")"));
        // Three seconds, so the piece holds more than the one second required below.
        System.Threading.Thread.Sleep(3000);
        Assert.Equal("ok", app.Call("MelriVanWindows.RecordStop(\"caja\")"));
        var piece = Directory.GetFiles(Path.Combine(app.Home, "MelriVan", "Grabaciones", "caja"))[0];
        Assert.Matches(@"/\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.mp4$", piece);
        // The duration is polled because the piece may take a moment after the stop to become
        // readable.
        App.Eventually(() => Seconds(piece) > 1, "el trozo no quedó reproducible");
        Assert.Contains("\"recording\":false", app.Call("MelriVanWindows.RecordStatus(\"caja\")"));
      }
    }

    [Fact]
    public void ACameraThatDoesNotAnswerLeavesItsReasonWhileRetrying() {
      using (var app = new App("http://127.0.0.1:1/")) {
        Assert.Equal("ok", app.Call("MelriVanWindows.RecordStart(\"patio\", \"rtsp://127.0.0.1:" + App.FreePort() + "/cam\", 1)"));
        // With nothing on the port, recording stays false while since is set, and the error names
        // the address.
        var status = app.Until("MelriVanWindows.RecordStatus(\"patio\")", r => !r.Contains("\"error\":\"\""));
        Assert.Matches("^\\{\"recording\":false,\"since\":[1-9].*\"error\":\".*127\\.0\\.0\\.1", status);
        Assert.Equal("ok", app.Call("MelriVanWindows.RecordStop(\"patio\")"));
      }
    }

    [Fact]
    public void BrowsingListsDaysNewestFirstAndPiecesOldestFirst() {
      using (var app = new App("http://127.0.0.1:1/")) {
        var dir = Path.Combine(app.Home, "MelriVan", "Grabaciones", "caja");
        Directory.CreateDirectory(dir);
        var names = new[] { "2026-07-30_18-02-00", "2026-07-30_09-00-00", "2026-07-31_08-00-00", "2026-07-29_23-58-00" };
        // Each file gets i + 1 zero bytes, so the sizes show which name is which: 09-00-00 is
        // index 1 with 2 bytes, and 18-02-00 is index 0 with 1 byte.
        for (var i = 0; i < names.Length; i++) File.WriteAllBytes(Path.Combine(dir, names[i] + ".mp4"), new byte[i + 1]);
        Assert.Equal("[\"2026-07-31\",\"2026-07-30\",\"2026-07-29\"]", app.Call("MelriVanWindows.RecordDays(\"caja\")"));
        Assert.Equal("[{\"file\":\"" + dir + "/2026-07-30_09-00-00.mp4\",\"name\":\"09-00-00\",\"bytes\":2}," +
                     "{\"file\":\"" + dir + "/2026-07-30_18-02-00.mp4\",\"name\":\"18-02-00\",\"bytes\":1}]",
                     app.Call("MelriVanWindows.RecordList(\"caja\", \"2026-07-30\")"));
        // The 07-31 file holds 3 zero bytes, which base64 writes as AAAA, so ClipChunk serves
        // recordings too.
        Assert.Equal("AAAA", app.Call("MelriVanWindows.ClipChunk(\"" + dir + "/2026-07-31_08-00-00.mp4\", 0, 100)"));
        Assert.Equal("[]", app.Call("MelriVanWindows.RecordDays(\"otra\")"));
      }
    }

    [Fact]
    public void CutSavesAPieceOfARecordingAndRefusesOtherFiles() {
      using (var app = new App("http://127.0.0.1:1/")) {
        var dir = Path.Combine(app.Home, "MelriVan", "Grabaciones", "caja");
        Directory.CreateDirectory(dir);
        var rec = Path.Combine(dir, "2026-07-30_09-00-00.mp4");
        // Makes a 6-second test pattern at 10 frames a second, with a keyframe every 10 frames.
        // The 3-second cut from 1.5 s is then accepted within half a second either way.
        App.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=640x360:rate=10 -t 6 -c:v libx264 -g 10 \"" + rec + "\"");
        var id = app.Call("MelriVanWindows.RecordCut(\"" + rec + "\", 1.5, 3)");
        var r = CameraTests.Result(app, id);
        Assert.Matches("^ok:" + Regex.Escape(Path.Combine(app.Home, "MelriVan", "Fotos de caja", "Recortes")) + @"/[\d_-]+\.mp4$", r);
        Assert.InRange(Seconds(r.Substring(3)), 2.5, 3.5);
        var outside = Path.Combine(app.Home, "x.mp4");
        File.Copy(rec, outside);
        id = app.Call("MelriVanWindows.RecordCut(\"" + outside + "\", 0, 3)");
        // For a file outside the recordings folder, the refusal is already in CameraResult, with
        // no polling.
        Assert.Equal("error: esa grabación ya no está", app.Call("MelriVanWindows.CameraResult(\"" + id + "\")"));
      }
    }
  }
}
