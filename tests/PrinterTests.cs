/*
 * Checks printing through the bridge in the test setting, where a printer is a folder under the
 * home's Impresoras and each job becomes a file named after the document.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MelriVan.Windows.Tests {

  public class PrinterTests {
    [Fact]
    public void TicketBytesReachThePrinterUnchanged() {
      using (var app = new App("http://127.0.0.1:1/")) {
        var printer = Path.Combine(app.Home, "Impresoras", "Térmica 80");
        Directory.CreateDirectory(printer);
        // Accented UTF-8 text, control bytes and 0xFF are mixed, so any text conversion on the way
        // would change the bytes.
        var ticket = new byte[] { 0x1B, 0x40 }.Concat(Encoding.UTF8.GetBytes("Café ñandú 12,50 €\n")).Concat(new byte[] { 0x1D, 0x56, 0x00, 0xFF }).ToArray();
        Assert.Equal("ok", app.Call("MelriVanWindows.Print(\"Térmica 80\", \"" + Convert.ToBase64String(ticket) + "\", \"Ticket 15\")"));
        Assert.Equal(ticket, File.ReadAllBytes(Path.Combine(printer, "Ticket 15")));
      }
    }

    [Fact]
    public void APrinterThatIsNotInstalledIsNamedInTheError() {
      using (var app = new App("http://127.0.0.1:1/")) {
        Assert.Equal("error: No se pudo abrir la impresora «Caja 2»", app.Call("MelriVanWindows.Print(\"Caja 2\", \"G0A=\", \"Ticket\")"));
      }
    }
  }
}
