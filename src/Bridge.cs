using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace MelriVan.Windows {

  // El objeto que la página ve como MelriVanWindows.
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public sealed class Bridge {
    public static readonly string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    readonly MainForm _form;

    internal Bridge(MainForm form, CoreWebView2 core) { _form = form; }

    // Un texto como literal de JSON, con sus comillas.
    public static string Json(string s) {
      var sb = new StringBuilder("\"");
      foreach (var c in s ?? "") {
        if (c == '"' || c == '\\') sb.Append('\\').Append(c);
        else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
        else sb.Append(c);
      }
      return sb.Append('"').ToString();
    }
  }
}
