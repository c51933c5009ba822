/*
 * Sends a byte buffer unchanged to a Windows printer queue through the spooler API, for tickets
 * already written in the printer's own command language. Send opens the printer, starts a RAW
 * document and a page, and writes every byte. It then ends the page and the document and closes
 * the handle, in reverse order. Spooler failures surface as Win32Exception carrying the system
 * error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MelriVan.Windows {

  // El ticket ya viene con los comandos de la térmica: se manda a la cola de impresión de
  // Windows, RAW, sin reinterpretarlo.
  static class RawPrinter {
    /// <summary>
    /// Mirrors the spooler's DOC_INFO_1 layout, with Unicode strings matching the wide entry points
    /// chosen by CharSet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DocInfo1 { [MarshalAs(UnmanagedType.LPWStr)] public string pDocName; [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile; [MarshalAs(UnmanagedType.LPWStr)] public string pDataType; }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool OpenPrinter(string printer, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo1 doc);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

    public static void Send(string printer, byte[] data, string docName) {
      // Null, empty or whitespace names are rejected before the spooler is touched.
      if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("No hay impresora elegida");
      IntPtr h;
      if (!OpenPrinter(printer, out h, IntPtr.Zero))
        throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo abrir la impresora «" + printer + "»");
      try {
        // The RAW data type tells the spooler to pass the bytes through unconverted, and a null
        // output file sends them to the printer itself.
        var doc = new DocInfo1 { pDocName = docName, pOutputFile = null, pDataType = "RAW" };
        // Level 1 matches DocInfo1. A zero result means no document was started, so only the
        // printer handle gets closed.
        if (StartDocPrinter(h, 1, ref doc) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        // The inner finally ends the document even when the write throws, and the outer one always
        // closes the handle.
        try {
          StartPagePrinter(h);
          int written;
          // A short write also counts as a failure, so a partly sent ticket is reported.
          if (!WritePrinter(h, data, data.Length, out written) || written != data.Length)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "La impresora no recibió todo el ticket");
          EndPagePrinter(h);
        } finally { EndDocPrinter(h); }
      } finally { ClosePrinter(h); }
    }
  }
}
