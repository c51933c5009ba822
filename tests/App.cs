using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVan.Windows.Tests {

  // MelriVan.exe arrancado como lo arranca el usuario, con su propia carpeta de usuario (HOME),
  // los suplentes de stubs/bin en el PATH y la entrada y salida del suplente de WebView2 a mano.
  sealed class App : IDisposable {
    public static readonly string Root = FindRoot();
    public static readonly string Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;
    public static readonly string Exe = Path.Combine(Root, "src", "bin", Config, "net48", "MelriVan.exe");

    public readonly string Home;
    public readonly Process Proc;

    public App(string url, string home = null, string[] wrap = null, params string[] env) {
      Home = home ?? NewHome();
      var cmd = (wrap ?? new string[0]).Concat(new[] { "mono", "--debug", Exe, "--url=" + url }).ToArray();
      var psi = new ProcessStartInfo(cmd[0], string.Join(" ", cmd.Skip(1).Select(a => "\"" + a + "\""))) {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Home,
      };
      psi.EnvironmentVariables["HOME"] = Home;
      psi.EnvironmentVariables["LANG"] = "C.UTF-8";
      psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
      psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
      foreach (var kv in env) psi.EnvironmentVariables[kv.Split('=')[0]] = kv.Substring(kv.IndexOf('=') + 1);
      Proc = Process.Start(psi);
    }

    public static string NewHome() {
      var dir = Path.Combine(Path.GetTempPath(), "melrivan-pruebas", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    public string LocalData(params string[] parts) { return Path.Combine(new[] { Home, ".local", "share", "MelriVan" }.Concat(parts).ToArray()); }

    // Una línea al suplente y su respuesta.
    public string Call(string line) {
      Proc.StandardInput.WriteLine(line);
      Proc.StandardInput.Flush();
      var answer = Proc.StandardOutput.ReadLineAsync();
      Assert.True(answer.Wait(90000), "sin respuesta a " + line);
      return answer.Result;
    }

    // Repite la llamada hasta que la respuesta cumpla la condición.
    public string Until(string line, Func<string, bool> ok) {
      var end = DateTime.Now.AddSeconds(90);
      string r;
      while (!ok(r = Call(line))) {
        Assert.True(DateTime.Now < end, line + " sigue en «" + r + "»");
        Thread.Sleep(300);
      }
      return r;
    }

    // El título de la ventana, tal como lo ve el servidor X.
    public static string Title() { return Regex.Match(Run("xwininfo", "-root -tree"), "\"(MelriVan para Windows[^\"]*)\"").Groups[1].Value; }

    // Corre una orden hasta el final (con HOME = home si se da) y devuelve lo que escribió.
    public static string Run(string exe, string args, string home = null) {
      var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = home ?? Root };
      if (home != null) psi.EnvironmentVariables["HOME"] = home;
      var p = Process.Start(psi);
      var err = p.StandardError.ReadToEndAsync();
      var output = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      err.Wait();
      return output;
    }

    public static void Eventually(Func<bool> ok, string what) {
      var end = DateTime.Now.AddSeconds(30);
      while (!ok()) { Assert.True(DateTime.Now < end, what); Thread.Sleep(200); }
    }

    // Cierra la entrada (el usuario cierra la ventana) y espera el fin del programa.
    public void Dispose() {
      try { Proc.StandardInput.Close(); } catch { }
      if (!Proc.WaitForExit(30000)) Proc.Kill();
    }

    public static int FreePort() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      var port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    public static void WaitPort(int port) {
      Eventually(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; } }, "nada escucha en " + port);
    }

    static string FindRoot() {
      var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
      while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
      return d.FullName;
    }
  }

  // Un programa de fondo (el sitio, la cámara…) que se termina al final de la prueba.
  class Server : IDisposable {
    public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
    readonly Process _p;

    public Server(string exe, string args, string dir = null) {
      _p = Process.Start(new ProcessStartInfo(exe, args) {
        UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = dir ?? App.Root,
      });
      _p.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
      _p.OutputDataReceived += (_, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
      _p.BeginErrorReadLine();
      _p.BeginOutputReadLine();
    }

    public void Dispose() { try { _p.Kill(); _p.WaitForExit(5000); } catch { } }
  }

  // El suplente del sitio de la tienda: una copia de stubs/site servida en 127.0.0.1.
  sealed class Site : Server {
    public readonly string Dir;
    public readonly string Url;

    Site(string dir, int port) : base("/usr/bin/python3", "-m http.server --bind 127.0.0.1 " + port, dir) {
      Dir = dir;
      Url = "http://127.0.0.1:" + port + "/";
      App.WaitPort(port);
    }

    public static Site Start() {
      var dir = App.NewHome();
      foreach (var f in Directory.GetFiles(Path.Combine(App.Root, "stubs", "site"))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
      return new Site(dir, App.FreePort());
    }

    public void Put(string name, byte[] data) {
      var path = Path.Combine(Dir, name);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, data);
    }
  }
}
