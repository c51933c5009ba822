using System;
using System.IO;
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
        Assert.Equal("MelriVan para Windows · Tienda de prueba", App.Title());
        Assert.Equal("ok", app.Call("navigate " + site.Url + "otra.html"));
        App.Eventually(() => App.Title() == "MelriVan para Windows · Otra página", "no se siguió el enlace de la app");
      }
    }

    [Fact]
    public void AppUrlTakesTheArgumentThenAValidUrlTxtThenNothing() {
      var data = App.NewHome();
      var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
      try {
        Assert.Null(Settings.AppUrl(new string[0]));
        Directory.CreateDirectory(Path.Combine(data, "MelriVan"));
        File.WriteAllText(Path.Combine(data, "MelriVan", "url.txt"), "no es una dirección");
        Assert.Null(Settings.AppUrl(new string[0]));
        File.WriteAllText(Path.Combine(data, "MelriVan", "url.txt"), " https://guardada.example/caja \n");
        Assert.Equal("https://guardada.example/caja", Settings.AppUrl(new[] { "--otra" }));
        Assert.Equal("http://127.0.0.1:1/", Settings.AppUrl(new[] { "--URL=http://127.0.0.1:1/" }));
      } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }
  }
}
