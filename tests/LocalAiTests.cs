/*
 * Covers the bridge's local AI: installing the engine and a model from a download site, asking
 * through the stub llama-server, keeping its conversation memory, and removing it or closing the
 * window. Downloads runs a python HTTPS site with a certificate made for this run. Open gives each
 * app a fresh home that trusts that certificate and points MELRIVAN_DESCARGAS at the site.
 * Questions are polled like camera jobs: AiAsk returns an id, and AiResult gives "" until the
 * answer is in.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Xunit;

namespace MelriVan.Windows.Tests {

  // El suplente de los sitios de descarga, por HTTPS con un certificado propio de esta corrida.
  sealed class Downloads : Server {
    public readonly string Url, Cert;
    Downloads(string dir, int port) : base("/usr/bin/python3", "stubs/downloads.py " + port + " " + dir + "/cert.pem " + dir + "/key.pem " +
        Path.Combine(App.Root, "stubs", "llama-server", "bin", App.Config, "net48", "llama-server.exe")) {
      Url = "https://127.0.0.1:" + port;
      Cert = dir + "/cert.pem";
      App.WaitPort(port);
    }

    public static Downloads Start() {
      var dir = App.NewHome();
      App.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -keyout key.pem -out cert.pem", dir);
      return new Downloads(dir, App.FreePort());
    }

    // El programa con su carpeta de usuario, que confía (Mono) en el certificado del sitio.
    public App Open(string url = null) {
      var home = App.NewHome();
      // cert-sync adds the certificate to the user store of this home, so the app started here
      // trusts the site.
      App.Run("cert-sync", "--user " + Cert, home);
      return new App("http://127.0.0.1:1/", home, null, "MELRIVAN_DESCARGAS=" + (url ?? Url));
    }
  }

  public class LocalAiTests {
    /// <summary>
    /// Escaped twice: \\\" in C# becomes \" in the script text, and the page's JavaScript string
    /// then turns that into the plain quote the JSON needs.
    /// </summary>
    const string Question = "{\\\"messages\\\":[{\\\"role\\\":\\\"system\\\",\\\"content\\\":\\\"Eres la caja\\\"},{\\\"role\\\":\\\"user\\\",\\\"content\\\":\\\"cuánto cuesta el pan\\\"}]}";

    static Dictionary<string, object> Info(App app) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(app.Call("MelriVanWindows.AiInfo()")); }
    static string Install(App app) { Assert.Equal("ok", app.Call("MelriVanWindows.AiInstall(\"rapida\")")); return app.Until("MelriVanWindows.AiInfo()", r => !r.Contains("\"install\":\"descargando")); }
    static string Answer(App app, string id) { return app.Until("MelriVanWindows.AiResult(\"" + id + "\")", r => r.Length > 0); }
    static string Ask(App app) { return Answer(app, app.Call("MelriVanWindows.AiAsk(\"rapida\", \"" + Question + "\")")); }
    /// <summary>
    /// True when something accepts a TCP connection on 18089, the port these tests expect the AI
    /// server on; any failure counts as down.
    /// </summary>
    static bool ServerUp() { try { using (new TcpClient("127.0.0.1", 18089)) return true; } catch { return false; } }

    [Fact]
    public void InfoDescribesThisComputer() {
      using (var app = new App("http://127.0.0.1:1/")) {
        var info = Info(app);
        Assert.Empty((ArrayList)info["models"]);
        Assert.Equal("cpu", info["engine"]);
        Assert.Equal("", info["install"]);
        Assert.Equal(false, info["running"]);
        var fits = ((ArrayList)info["fits"]).Cast<string>().ToList();
        Assert.Equal(new[] { "rapida", "ligera" }, fits.Take(2));
        Assert.DoesNotContain("grafica", fits);                  // sin tarjeta de video
        Assert.Contains((string)info["recommended"], fits);
      }
    }

    [Fact]
    public void InstallUnpacksTheProgramAndTheModel() {
      using (var site = Downloads.Start())
      using (var app = site.Open()) {
        Directory.CreateDirectory(app.LocalData("llm"));
        File.WriteAllBytes(app.LocalData("llm", "llama.zip"), new byte[100]);   // lo cortado de otra versión
        Assert.Equal("ok", app.Call("MelriVanWindows.AiInstall(\"rapida\")"));
        // AiInstall returns at once and the download goes on behind it, so the very next AiInfo
        // still shows it in progress despite the leftover zip.
        Assert.Contains("\"install\":\"descargando", app.Call("MelriVanWindows.AiInfo()"));
        var info = app.Until("MelriVanWindows.AiInfo()", r => !r.Contains("\"install\":\"descargando"));
        Assert.Contains("\"program\":true,\"blocked\":false,", info);
        Assert.Contains("\"models\":[\"rapida\"]", info);
        Assert.Contains("\"install\":\"listo\"", info);
        var llm = app.LocalData("llm");
        // Exactly one llama-server.exe must exist, and it must sit in a folder whose name starts
        // with bin-.
        Assert.Single(Directory.GetFiles(llm, "llama-server.exe", SearchOption.AllDirectories), f => Path.GetFileName(Path.GetDirectoryName(f)).StartsWith("bin-"));
        Assert.Equal("cpu", File.ReadAllText(Path.Combine(llm, "motor.txt")));
        Assert.StartsWith("GGUF", File.ReadAllText(Path.Combine(llm, "Qwen3.5-2B-Q4_K_M.gguf")));
        Assert.Empty(Directory.GetFiles(llm, "*.part"));
      }
      using (var site = Downloads.Start())
      using (var app = site.Open("https://127.0.0.1:" + App.FreePort())) {
        Install(app);
        Assert.StartsWith("error: ", (string)Info(app)["install"]);
      }
    }

    [Fact]
    public void AskStartsTheServerAnswersAndKeepsTheMemory() {
      using (var site = Downloads.Start())
      using (var app = site.Open()) {
        Assert.Equal("error: falta instalar la IA de esta computadora", Ask(app));
        Install(app);
        var id = app.Call("MelriVanWindows.AiAsk(\"rapida\", \"" + Question + "\")");
        // An empty AiResult right after AiAsk shows that the question runs in the background.
        Assert.Equal("", app.Call("MelriVanWindows.AiResult(\"" + id + "\")"));
        var r = Answer(app, id);
        Assert.StartsWith("ok:{\"id\":\"chatcmpl-1\",\"object\":\"chat.completion\"", r);
        // The stub echoes the last user message in capitals and counts its words, 4 for "cuánto
        // cuesta el pan"; the system message is left out.
        Assert.Contains("\"message\":{\"role\":\"assistant\",\"content\":\"«CUÁNTO CUESTA EL PAN» (4 palabras;", r);
        // The memory file is awaited rather than checked at once, because it is written after the
        // answer.
        App.Eventually(() => File.Exists(app.LocalData("llm", "memoria", "rapida.bin")), "no se guardó la memoria");
        Assert.StartsWith("ok:{\"id\":\"chatcmpl-2\"", Ask(app));   // el mismo servidor, que ya corría
      }
    }

    [Fact]
    public void RemoveStopsTheServerAndDeletesModelAndMemory() {
      using (var site = Downloads.Start())
      using (var app = site.Open()) {
        Install(app);
        Assert.StartsWith("ok:", Ask(app));
        App.Eventually(() => File.Exists(app.LocalData("llm", "memoria", "rapida.bin")), "no se guardó la memoria");
        Assert.Equal("ok", app.Call("MelriVanWindows.AiRemove(\"rapida\")"));
        var info = app.Call("MelriVanWindows.AiInfo()");
        Assert.Contains("\"models\":[]", info);
        Assert.Contains("\"running\":false", info);
        Assert.False(File.Exists(app.LocalData("llm", "Qwen3.5-2B-Q4_K_M.gguf")));
        Assert.False(File.Exists(app.LocalData("llm", "memoria", "rapida.bin")));
        // The port is polled until it refuses, because the server may take a moment to go away.
        App.Eventually(() => !ServerUp(), "el servidor sigue corriendo");
      }
    }

    [Fact]
    public void OpenFolderHandsTheLlmFolderToExplorer() {
      using (var app = new App("http://127.0.0.1:1/")) {
        Assert.Equal("ok", app.Call("MelriVanWindows.AiOpenFolder()"));
        var log = Path.Combine(app.Home, "stubs.log");
        // The stub explorer.exe logs exactly one line: the command and the llm folder.
        App.Eventually(() => File.Exists(log) && File.ReadAllText(log) == "explorer.exe " + app.LocalData("llm") + "\n", "el Explorador no recibió la carpeta");
      }
    }

    [Fact]
    public void ClosingTheWindowSavesTheMemoryAndEndsTheServer() {
      using (var site = Downloads.Start()) {
        string memory;
        using (var app = site.Open()) {
          Install(app);
          Assert.StartsWith("ok:", Ask(app));
          memory = app.LocalData("llm", "memoria", "rapida.bin");
          App.Eventually(() => File.Exists(memory), "no se guardó la memoria");
          // Deleting the saved memory here means the file found after the window closes must have
          // been written again on close.
          File.Delete(memory);
        }
        // The stub saves each remembered message on its own line, so one question gives this
        // single line.
        Assert.Equal("cuánto cuesta el pan\n", File.ReadAllText(memory));
        Assert.False(ServerUp());
      }
    }
  }
}
