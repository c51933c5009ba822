// SUPLENTE de llama-server.exe de llama.cpp (el modelo de IA no se puede tener aquí). Toma los
// argumentos que le pasa LocalAi.EnsureServer y contesta por HTTP lo que LocalAi usa:
//   GET  /health                    200 cuando ya escucha
//   POST /v1/chat/completions       respuesta con la forma de OpenAI, hecha con el último mensaje
//                                   del usuario y lo que recuerda la conversación
//   POST /slots/0?action=save|restore   guarda o lee la memoria en --slot-save-path/<filename>
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace MelriVan.Windows {
  static class LlamaServer {
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    static readonly List<string> Memory = new List<string>();   // los mensajes de la conversación
    static int _answers;

    static void Main(string[] args) {
      string Arg(string name, string def) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }
      // Only the file name of -m is kept, to report in replies. This stub never opens the model,
      // whereas llama-server loads it and exits if it cannot.
      var model = Path.GetFileName(Arg("-m", "modelo.gguf"));
      var slots = Arg("--slot-save-path", ".");
      var http = new HttpListener();
      http.Prefixes.Add("http://" + Arg("--host", "127.0.0.1") + ":" + Arg("--port", "8080") + "/");
      http.Start();
      Console.WriteLine("server is listening, model " + model);
      while (true) {
        var ctx = http.GetContext();
        int status = 200;
        object answer;
        try {
          var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
          var path = ctx.Request.Url.AbsolutePath;
          if (path == "/health") answer = new { status = "ok" };
          else if (path == "/v1/chat/completions") answer = Chat(model, Js.Deserialize<Dictionary<string, object>>(body));
          else if (path == "/slots/0") answer = Slot(ctx.Request.QueryString["action"], Path.Combine(slots, Path.GetFileName((string)Js.Deserialize<Dictionary<string, object>>(body)["filename"])));
          else { status = 404; answer = new { error = new { code = 404, message = "File Not Found" } }; }
        } catch (Exception e) { status = 400; answer = new { error = new { code = 400, message = e.Message } }; }
        var bytes = Encoding.UTF8.GetBytes(Js.Serialize(answer));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
      }
    }

    static object Chat(string model, Dictionary<string, object> req) {
      var user = ((IEnumerable)req["messages"]).Cast<Dictionary<string, object>>().Last(m => (string)m["role"] == "user");
      var text = Convert.ToString(user["content"]);
      Memory.Add(text);
      var reply = "«" + text.ToUpperInvariant() + "» (" + text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length
                  + " palabras; van " + Memory.Count + " mensajes en la memoria)";
      _answers++;
      return new {
        id = "chatcmpl-" + _answers, @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
        usage = new { prompt_tokens = text.Length, completion_tokens = reply.Length, total_tokens = text.Length + reply.Length },
      };
    }

    static object Slot(string action, string file) {
      if (action == "save") {
        // Saves the remembered user messages as text, one per line, where llama-server writes the
        // slot's binary state; restore reads the same lines back.
        File.WriteAllLines(file, Memory);
        return new { id_slot = 0, filename = Path.GetFileName(file), n_saved = Memory.Count };
      }
      if (action != "restore") throw new Exception("acción desconocida: " + action);
      Memory.Clear();
      Memory.AddRange(File.ReadAllLines(file));
      return new { id_slot = 0, filename = Path.GetFileName(file), n_restored = Memory.Count };
    }
  }
}
