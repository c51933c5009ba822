/*
 * Checks how the window starts: its title follows the page, links to another host are turned away,
 * fullscreen comes from the page, from F11 and reloading from Ctrl+F5, and the app address comes
 * from the arguments, then url.txt.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace MelriVan.Windows.Tests {

  public class StartTests {
    [Fact]
    public void StartOpensThePageAndKeepsOtherHostsOutside() {
      using (var site = Site.Start())
      using (var app = new App(site.Url)) {
        App.Eventually(() => App.Title() == "MelriVan para Windows · Tienda de prueba", "el título no siguió a la página: " + App.Title());
        // Otro host (el mismo servidor con otro nombre): se cancela y va al navegador.
        Assert.Equal("cancelled", app.Call("navigate " + site.Url.Replace("127.0.0.1", "localhost") + "otra.html"));
        // The cancelled navigation leaves the page, and so the title, as they were.
        Assert.Equal("MelriVan para Windows · Tienda de prueba", App.Title());
        Assert.Equal("ok", app.Call("navigate " + site.Url + "otra.html"));
        App.Eventually(() => App.Title() == "MelriVan para Windows · Otra página", "no se siguió el enlace de la app");
      }
    }

    [Fact]
    public void FullscreenFromThePageAndF11AndCtrlF5Reloads() {
      using (var site = Site.Start())
      using (var app = new App(site.Url)) {
        App.Eventually(() => App.Title() == "MelriVan para Windows · Tienda de prueba", "la página no cargó");
        // Takes the first X window whose name matches; its id feeds xprop and xdotool below.
        var win = App.Run("xdotool", "search --name \"MelriVan para Windows\"").Split('\n')[0];
        // Los bordes que la ventana pide al servidor X: con ellos y sin ellos.
        const string framed = "0x3, 0x3e, 0x7e, 0x0, 0x0", bare = "0x3, 0x3, 0x0, 0x0, 0x0";
        // Polls the window's _MOTIF_WM_HINTS property until it contains the expected text.
        Action<string, string> expect = (hints, what) => App.Eventually(() => App.Run("xprop", "-id " + win + " _MOTIF_WM_HINTS").Contains(hints), what);
        expect(framed, "no arrancó con bordes");
        app.Call("MelriVanWindows.Fullscreen(true)");
        expect(bare, "Fullscreen(true) dejó los bordes");
        app.Call("MelriVanWindows.Fullscreen(false)");
        expect(framed, "Fullscreen(false) no devolvió los bordes");
        App.Run("xdotool", "key --window " + win + " F11");
        expect(bare, "F11 no puso la pantalla completa");
        App.Run("xdotool", "key --window " + win + " F11");
        expect(framed, "el segundo F11 no la quitó");
        // The page is changed on the site before Ctrl+F5, so the new title proves the page was
        // fetched again.
        site.Put("index.html", Encoding.UTF8.GetBytes("<title>Recargada</title>"));
        App.Run("xdotool", "key --window " + win + " ctrl+F5");
        App.Eventually(() => App.Title() == "MelriVan para Windows · Recargada", "Ctrl+F5 no recargó la página");
      }
    }

    [Fact]
    public void AppUrlTakesTheArgumentThenAValidUrlTxtThenNothing() {
      var data = App.NewHome();
      var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
      // url.txt is looked up under XDG_DATA_HOME. The variable is set for the whole process, hence
      // the restore in finally.
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
      try {
        Assert.Null(Settings.AppUrl(new string[0]));
        Directory.CreateDirectory(Path.Combine(data, "MelriVan"));
        File.WriteAllText(Path.Combine(data, "MelriVan", "url.txt"), "no es una dirección");
        Assert.Null(Settings.AppUrl(new string[0]));
        File.WriteAllText(Path.Combine(data, "MelriVan", "url.txt"), " https://guardada.example/caja \n");
        // The file's text is trimmed, and an argument that is not --URL= is ignored.
        Assert.Equal("https://guardada.example/caja", Settings.AppUrl(new[] { "--otra" }));
        // --URL= wins over the valid url.txt that is still in place.
        Assert.Equal("http://127.0.0.1:1/", Settings.AppUrl(new[] { "--URL=http://127.0.0.1:1/" }));
      } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }
  }
}
