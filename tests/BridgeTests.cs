/*
 * Checks that a call typed as page script reaches the bridge and comes back: one part answers
 * plainly, and one fails with its Spanish error.
 */
using Xunit;

namespace MelriVan.Windows.Tests {

  public class BridgeTests {
    [Fact]
    public void ATypedCallReachesItsPartAndAnswers() {
      using (var site = Site.Start())
      using (var app = new App(site.Url)) {
        Assert.Equal("{\"files\":0,\"mb\":0}", app.Call("MelriVanWindows.PhotosUsage()"));
        Assert.Equal("error: No hay impresora elegida", app.Call("MelriVanWindows.Print(\"\", \"G0A=\", \"ticket\")"));
      }
    }
  }
}
