/*
 * Drives the camera half of the bridge end to end by sending script text through App.Call and
 * checking each answer as the page would see it. A python RTSP server from stubs feeds the live
 * tests, and photos and clips land under the test home's "Fotos de caja" folder. The last test
 * reaches the private Explain through reflection to pin its Spanish messages.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace MelriVan.Windows.Tests {

  // El suplente de la cámara IP en 127.0.0.1.
  sealed class FakeCamera : Server {
    public readonly string Url;
    FakeCamera(int port) : base("/usr/bin/python3", "stubs/camera.py 127.0.0.1 " + port) {
      Url = "rtsp://127.0.0.1:" + port + "/cam";
      App.WaitPort(port);
    }
    public static FakeCamera Start() { return new FakeCamera(App.FreePort()); }
  }

  public class CameraTests {
    /// <summary>
    /// CameraStart answers with an id at once. CameraResult gives "" while the job runs, then
    /// "ok:…" or "error: …", so the predicate waits for any non-empty text.
    /// </summary>
    internal static string Result(App app, string id) { return app.Until("MelriVanWindows.CameraResult(\"" + id + "\")", r => r.Length > 0); }

    [Fact]
    public void PhotoComesAsJpegOfTheWidthAndADeadPortIsExplained() {
      using (var cam = FakeCamera.Start())
      using (var app = new App("http://127.0.0.1:1/")) {
        var r = Result(app, app.Call("MelriVanWindows.CameraStart(\"" + cam.Url + "\", 320)"));
        Assert.StartsWith("ok:", r);
        // Substring(3) drops the "ok:" prefix; the rest is base64 of the JPEG, whose width must be
        // the 320 asked for.
        using (var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(r.Substring(3))))) {
          Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, img.RawFormat);
          Assert.Equal(320, img.Width);
        }
        // A port just found free has nothing behind it, so the connection is refused. The error
        // must name the address and must not talk of seconds.
        r = Result(app, app.Call("MelriVanWindows.CameraStart(\"rtsp://127.0.0.1:" + App.FreePort() + "/cam\", 320)"));
        Assert.StartsWith("error: ", r);
        Assert.Contains("127.0.0.1", r);
        Assert.DoesNotContain("segundos", r);
      }
    }

    [Fact]
    public void SavedPhotosAreNamedCountedAndPruned() {
      using (var app = new App("http://127.0.0.1:1/")) {
        // The label "caja 1/../x*" must lose its slashes, dots and star and become "caja 1x", so
        // it stays a single file name. The 600000 zero bytes are accepted as they are.
        var r = app.Call("MelriVanWindows.SavePhoto(\"caja 1/../x*\", \"" + Convert.ToBase64String(new byte[600000]) + "\")");
        var folder = Path.Combine(app.Home, "MelriVan", "Fotos de caja");
        Assert.Matches("^ok:" + Regex.Escape(folder) + @"/\d{4}-\d\d/\d\d/\d\d-\d\d-\d\d caja 1x\.jpg$", r);
        var old = Path.Combine(folder, "2020-01", "05");
        Directory.CreateDirectory(old);
        foreach (var name in new[] { "vieja.jpg", "vieja.mp4" }) {
          File.WriteAllBytes(Path.Combine(old, name), new byte[600000]);
          File.SetLastWriteTime(Path.Combine(old, name), new DateTime(2020, 1, 5));
        }
        // Three files of 600000 bytes make 1800000 bytes; 1800000 / 1048576 = 1.716, shown with
        // one decimal as 1.7.
        Assert.Equal("{\"files\":3,\"mb\":1.7}", app.Call("MelriVanWindows.PhotosUsage()"));
        // With a 1 MB limit, the two files dated 2020 by write time go. What stays is 600000
        // bytes, or 0.57 MB, reported as 0.6, and the emptied 2020-01 folder is removed too.
        Assert.Equal("{\"deleted\":2,\"mb\":0.6}", app.Call("MelriVanWindows.PhotosPrune(1, true)"));
        Assert.False(Directory.Exists(Path.Combine(folder, "2020-01")));
        Assert.True(File.Exists(r.Substring(3)));
        // Sin «now», a los pocos minutos de la última vez no borra nada.
        File.WriteAllBytes(Path.Combine(folder, "otra.mp4"), new byte[600000]);
        Assert.Equal("{\"deleted\":0}", app.Call("MelriVanWindows.PhotosPrune(1, false)"));
        // otra.mp4 brings the total to 1200000 bytes (1.1 MB), over the limit, yet it survives the
        // throttled prune above.
        Assert.Equal("{\"files\":2,\"mb\":1.1}", app.Call("MelriVanWindows.PhotosUsage()"));
      }
    }

    [Fact]
    public void ClipIsSavedAndServedInPieces() {
      using (var cam = FakeCamera.Start())
      using (var app = new App("http://127.0.0.1:1/")) {
        var r = Result(app, app.Call("MelriVanWindows.ClipStart(\"" + cam.Url + "\", \"mostrador\", 3)"));
        var day = Path.Combine(app.Home, "MelriVan", "Fotos de caja", DateTime.Now.ToString("yyyy-MM"), DateTime.Now.ToString("dd"));
        Assert.Matches("^ok:" + Regex.Escape(day) + @"/\d\d-\d\d-\d\d mostrador\.mp4$", r);
        var path = r.Substring(3);
        var bytes = File.ReadAllBytes(path);
        Assert.True(bytes.Length > 5000);
        var got = new MemoryStream();
        string piece;
        // Each call asks for 4000 bytes at the offset already gathered. An empty answer marks the
        // end, and the joined pieces must equal the file byte for byte.
        while ((piece = app.Call("MelriVanWindows.ClipChunk(\"" + path + "\", " + got.Length + ", 4000)")) != "") {
          var b = Convert.FromBase64String(piece);
          got.Write(b, 0, b.Length);
        }
        Assert.Equal(bytes, got.ToArray());
        Assert.Equal("error: solo vídeos de las carpetas de MelriVan", app.Call("MelriVanWindows.ClipChunk(\"/etc/passwd\", 0, 100)"));
      }
    }

    [Fact]
    public void ClipChunkKeepsToTwoMegabytesAndToTheProgramsVideos() {
      using (var app = new App("http://127.0.0.1:1/")) {
        var folder = Path.Combine(app.Home, "MelriVan", "Fotos de caja");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(folder + "2");
        var big = Path.Combine(folder, "grande.mp4");
        File.WriteAllBytes(big, new byte[2500000]);
        File.WriteAllBytes(Path.Combine(folder, "foto.jpg"), new byte[10]);
        File.WriteAllBytes(Path.Combine(folder + "2", "x.mp4"), new byte[10]);
        Func<string, long, int, int> length = (p, offset, n) =>
          Convert.FromBase64String(app.Call("MelriVanWindows.ClipChunk(\"" + p + "\", " + offset + ", " + n + ")")).Length;
        // Asking for 3000000 bytes gets 2097152, which is two mebibytes. From that offset the rest
        // is 2500000 - 2097152 = 402848 bytes, and a length of 0 still yields 1 byte.
        Assert.Equal(2097152, length(big, 0, 3000000));
        Assert.Equal(2500000 - 2097152, length(big, 2097152, 3000000));
        Assert.Equal(1, length(big, 0, 0));
        // An offset at the end of the file answers "" rather than an error, and that empty answer
        // is what ends the reading loop in the clip test.
        Assert.Equal("", app.Call("MelriVanWindows.ClipChunk(\"" + big + "\", 2500000, 10)"));
        Assert.StartsWith("error: el vídeo ya no está", app.Call("MelriVanWindows.ClipChunk(\"" + folder + "/no.mp4\", 0, 10)"));
        // A photo inside the folder is refused because it is not a video. "Fotos de caja2" is
        // refused even though its path begins with the allowed folder's text.
        foreach (var outside in new[] { Path.Combine(folder, "foto.jpg"), Path.Combine(folder + "2", "x.mp4") })
          Assert.Equal("error: solo vídeos de las carpetas de MelriVan", app.Call("MelriVanWindows.ClipChunk(\"" + outside + "\", 0, 10)"));
      }
    }

    [Fact]
    public void ScanFindsTheCameraOnTheLan() {
      using (var app = new App("http://127.0.0.1:1/", wrap: new[] { Path.Combine(App.Root, "stubs", "lan") })) {
        // Primero que termine lo que hace la ventana al abrir (la búsqueda de actualizaciones).
        app.Until("MelriVanWindows.UpdateStatus()", r => r.Contains("\"state\":\"\"") && !r.Contains("\"error\":\"\""));
        var r = Result(app, app.Call("MelriVanWindows.ScanStart()"));
        Assert.Equal("ok:{\"mine\":[\"10.77.0.1\"],\"found\":[{\"ip\":\"10.77.0.2\",\"rtsp\":true,\"sdk\":false}]}", r);
      }
    }

    [Fact]
    public void FfmpegInstallOpensTheConsoleWithWinget() {
      using (var app = new App("http://127.0.0.1:1/")) {
        Assert.Equal("ok", app.Call("MelriVanWindows.InstallFfmpeg()"));
        var log = Path.Combine(app.Home, "stubs.log");
        // InstallFfmpeg answers "ok" before the console runs. The stub cmd.exe writes its command
        // line to stubs.log, and the test waits for it there.
        App.Eventually(() => File.Exists(log) && File.ReadAllText(log).Contains("winget install --id Gyan.FFmpeg"), "cmd.exe no recibió winget");
        Assert.Equal(Path.Combine(Path.GetDirectoryName(App.Exe), "ffmpeg.exe"), app.Call("MelriVanWindows.FfmpegPath()"));
      }
    }

    [Fact]
    public void ExplainPutsFfmpegMessagesInPlainSpanish() {
      var explain = typeof(Camera).GetMethod("Explain", BindingFlags.NonPublic | BindingFlags.Static);
      Func<string, string> e = m => (string)explain.Invoke(null, new object[] { m });
      // A 401 wins over "stream not found" in the same message. A text that matches no rule comes
      // back as its last non-empty line, trimmed, and an empty text gets its own message.
      Assert.Equal("usuario o código de la cámara incorrecto.", e("method DESCRIBE failed: 401 Unauthorized (stream not found)"));
      Assert.Equal("la cámara rechazó la conexión: puede que tenga apagada la opción RTSP.", e("Connection refused"));
      Assert.Equal("no se encontró la cámara en esa dirección.", e("Connection timed out"));
      Assert.Equal("la cámara no tiene esa ruta de video; prueba otra marca en la lista.", e("method DESCRIBE failed: 404 Not Found"));
      Assert.Equal("Invalid data found", e("primera línea\nInvalid data found \n"));
      Assert.Equal("no llegó imagen de la cámara.", e(""));
    }
  }
}
