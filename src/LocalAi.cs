/*
 * Runs local language models through a llama.cpp server process: Install downloads the server
 * program from GitHub releases and a GGUF model from Hugging Face into a per-user folder, and
 * EnsureServer starts that program on demand on a fixed loopback port. Ask starts a background
 * thread that calls EnsureServer, posts the chat request and stores the reply in Results under a
 * fresh id, which Result later hands out once. Gate guards the process fields (_server,
 * _serverModel), while install progress and errors travel through volatile strings that Info
 * reports. The conversation KV cache is saved to and restored from one file per model through the
 * server's slot endpoint: on model switches, on idle shutdown, on Stop and after the first reply
 * of each launch.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace MelriVan.Windows {

    /// <summary>Motor del Asistente con IA (modelos GGUF corriendo sobre el
    /// programa llama.cpp, todo dentro de esta PC).
    ///
    /// - Instala en %LOCALAPPDATA%\MelriVan\llm: el programa llama-server.exe y
    ///   los modelos .gguf. El programa se baja de las últimas versiones de
    ///   llama.cpp en GitHub; si la IA se cae con la tarjeta de video, se
    ///   reintenta solo en CPU.
    /// - Corre en el puerto 18089, con KV-cache y memoria de conversación en ese
    ///   local; se apaga sola a los 30 min sin uso.
    /// - Consultas asíncronas con id, o el JavaScript de la interfaz se
    ///   congela mientras la IA responde.</summary>
    static class LocalAi
    {
        /// <summary>
        /// The launch arguments and every HTTP call (Healthy, Slot, Ask) use this one port, so
        /// changing it here changes all of them together.
        /// </summary>
        const int Port = 18089;

        /// <summary>
        /// Guards _server and _serverModel; StopLocked expects the caller to hold it. Slot saves
        /// run while it is held, so other callers wait while a save runs.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Finished replies keyed by id: Ask threads write them and Result removes them, so each
        /// reply can be read only once.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> Results
            = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// The running server process, or null; replaced only under Gate.
        /// </summary>
        static Process _server;
        /// <summary>
        /// Id of the model the running process loaded; "" when none, which Slot treats as nothing
        /// to save.
        /// </summary>
        static string _serverModel = "";
        /// <summary>
        /// Set at the start and the end of each Ask; IdleLoop compares it against its 30-minute
        /// limit.
        /// </summary>
        static DateTime _lastUse = DateTime.MinValue;
        /// <summary>
        /// Created on the first launch and kept for the rest of the application's life.
        /// </summary>
        static Thread _idle;

        /// <summary>
        /// Reset on each launch and set only after a successful save, so Ask saves the memory only
        /// once per launch, after its first reply.
        /// </summary>
        static volatile bool _memorySaved;
        /// <summary>
        /// Install refuses to start a second download while this starts with "descargando"; Info
        /// passes it to the interface as is.
        /// </summary>
        static volatile string _install = ""; // "" | descargando… | listo | error:…
        /// <summary>
        /// Last stderr line matching error/failed/out of memory; cleared on each launch and shown
        /// by Info and in startup failures.
        /// </summary>
        static volatile string _lastLog = "";
        /// <summary>
        /// Whether the current launch used GPU flags, so a crash falls back to CPU only for GPU
        /// launches.
        /// </summary>
        static volatile bool _usedGpu;
        /// <summary>
        /// Set when a GPU launch crashes and cleared only when Install extracts a new engine; it
        /// lives in memory only.
        /// </summary>
        static volatile bool _gpuOff;   // se cayó con la tarjeta: sin GPU hasta reinstalar

        /// <summary>
        /// Every file this class uses lives under this per-user folder: server program, models,
        /// marker, engine file and saved memory.
        /// </summary>
        static string Tools { get { return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelriVan", "llm"); } }
        /// <summary>
        /// Passed as --slot-save-path; Slot names its files "&lt;model&gt;.bin" inside it.
        /// </summary>
        static string Memory { get { return Path.Combine(Tools, "memoria"); } }

        /// <summary>
        /// One catalogue entry: Gb drives the disk and VRAM arithmetic, and Size is only display
        /// text.
        /// </summary>
        sealed class Spec {
            public string Id = "", File = "", Repo = "", Size = "";
            public double Gb;
            public long MinRamMb, MinVramMb;   // lo mínimo para que rinda (0 = cualquiera)
            public bool Moe;                  // sus expertos pueden quedar en la RAM
            /// <summary>
            /// Models over 10 GB get an 8192 context, a 900 s load limit, and force a program
            /// reinstall before their first download.
            /// </summary>
            public bool Big { get { return Gb > 10; } }
        }

        /// <summary>
        /// Order matters: Specs[1] is SpecOf's fallback, and Info lists the models that fit in this
        /// order.
        /// </summary>
        static readonly Spec[] Specs = new[] {
            new Spec { Id="rapida",  File="Qwen3.5-2B-Q4_K_M.gguf",
                Repo="unsloth/Qwen3.5-2B-GGUF", Size="≈ 1,3 GB", Gb=1.3 },
            new Spec { Id="ligera",  File="Qwen3.5-4B-Q4_K_M.gguf",
                Repo="unsloth/Qwen3.5-4B-GGUF", Size="≈ 2,7 GB", Gb=2.7 },
            new Spec { Id="potente", File="Qwen3.5-9B-Q4_K_M.gguf",
                Repo="unsloth/Qwen3.5-9B-GGUF", Size="≈ 5,7 GB", Gb=5.7, MinRamMb=11000 },
            new Spec { Id="experta", File="gemma-4-26B-A4B-it-UD-Q4_K_M.gguf",
                Repo="unsloth/gemma-4-26B-A4B-it-GGUF", Size="≈ 17 GB", Gb=16.9, MinRamMb=22000, Moe=true },
            new Spec { Id="maxima",  File="Qwen3.6-35B-A3B-UD-Q4_K_M.gguf",
                Repo="unsloth/Qwen3.6-35B-A3B-GGUF", Size="≈ 22 GB", Gb=22.1, MinRamMb=30000, Moe=true },
            new Spec { Id="grafica", File="Qwen3.8-27B-UD-Q4_K_M.gguf",
                Repo="unsloth/Qwen3.8-27B-GGUF", Size="≈ 16,5 GB", Gb=16.5, MinRamMb=16000, MinVramMb=20000 }, // todo en la tarjeta: rápido
        };

        static Spec SpecOf(string model) {
            // Unknown ids fall back to the second entry, "ligera", the same default Norm uses.
            return Specs.FirstOrDefault(s => s.Id == model) ?? Specs[1];
        }
        static string NewFile(string model) { return SpecOf(model).File; }
        /// <summary>
        /// Earlier file names exist for only two ids; the others return "", which HasOld treats as
        /// no old file.
        /// </summary>
        static string OldFile(string model) {
            return model == "potente" ? "Qwen3-8B-Q4_K_M.gguf"
                 : model == "ligera" ? "Qwen3-4B-Q4_K_M.gguf" : "";
        }
        static bool HasNew(string model) { return File.Exists(Path.Combine(Tools, NewFile(model))); }
        static bool HasOld(string model) {
            return OldFile(model).Length > 0 && File.Exists(Path.Combine(Tools, OldFile(model)));
        }
        static string ModelFile(string model) {
            // The new file is preferred; the old one is used only when the new one is absent and
            // the old one is present. With neither, the new path comes back so the caller's
            // existence check reports a missing download.
            return Path.Combine(Tools, HasNew(model) || !HasOld(model) ? NewFile(model) : OldFile(model));
        }
        static string ModelUrl(string model) {
            // For "ligera" this gives the site +
            // "/unsloth/Qwen3.5-4B-GGUF/resolve/main/Qwen3.5-4B-Q4_K_M.gguf".
            return Site("https://huggingface.co") + "/" + SpecOf(model).Repo + "/resolve/main/" + NewFile(model);
        }
        // Los dos sitios de descarga (huggingface.co y GitHub). MELRIVAN_DESCARGAS los cambia por
        // otro sitio con las mismas rutas, p. ej. el de prueba en esta computadora.
        static string Site(string real) {
            string other = Environment.GetEnvironmentVariable("MELRIVAN_DESCARGAS");
            // An unset or empty variable keeps the real host; trailing slashes are trimmed so
            // appending "/repos/…" or "/unsloth/…" never doubles a slash.
            return string.IsNullOrEmpty(other) ? real : other.TrimEnd('/');
        }
        static string ModelSize(string model) { return SpecOf(model).Size; }

        static ulong RamMb() {
            // Total physical memory in MiB; 0 on failure, which Fits and Recommended read as
            // unknown and allow.
            try { return new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1048576UL; }
            catch { return 0; }
        }
        static long DiskFreeMb() {
            // The folder is created first so its root resolves; -1 on failure makes Install skip
            // the disk check.
            try { Directory.CreateDirectory(Tools);
                  return new DriveInfo(Path.GetPathRoot(Tools)).AvailableFreeSpace / 1048576L; }
            catch { return -1; }
        }
        // ¿Cabe este modelo? Con tarjeta de video mira la VRAM; si no, la RAM.
        static bool Fits(Spec s) {
            // Example: "grafica" needs at least 20000 MB of VRAM and 16000 MB of RAM (or unknown
            // RAM). With 24000 VRAM and 32000 RAM it fits; with no VRAM reading (0) it never fits.
            // Entries without MinVramMb look only at RAM, e.g. "maxima" needs 30000.
            long ram = (long)RamMb(), vram = Gpu().Item2;
            if (s.MinVramMb > 0) return vram >= s.MinVramMb && (ram == 0 || ram >= s.MinRamMb);
            return ram == 0 || ram >= s.MinRamMb;
        }

        /// <summary>La tarjeta de video con más memoria, según el registro:
        /// primero el valor de 64 bits y, si falta, el de 32 bits.</summary>
        static Tuple<string, long> Gpu() {
            // Returned as is whenever the registry can't be read, so callers then see 0 MB of VRAM
            // and no name.
            var best = Tuple.Create("", 0L);
            try {
                using (RegistryKey clase = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
                    if (clase == null) return best;
                    // Only the four-digit subkeys of this class key are read as cards; other
                    // subkeys are skipped.
                    foreach (string tarjeta in clase.GetSubKeyNames().Where(n => Regex.IsMatch(n, @"^\d{4}$"))) {
                        try {
                            using (RegistryKey clave = clase.OpenSubKey(tarjeta)) {
                                string nombre = clave?.GetValue("DriverDesc") as string ?? "";
                                // Entries with no description, or with "Microsoft Basic" in it,
                                // are skipped so they never count as the card.
                                if (nombre.Length == 0 || nombre.IndexOf("Microsoft Basic", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                long mem = 0;
                                // The 64-bit size may be stored as a QWORD (long) or as binary,
                                // whose first 8 bytes are read as the value.
                                object d64 = clave.GetValue("HardwareInformation.qwMemorySize");
                                if (d64 is long) mem = (long)d64;
                                else if (d64 is byte[] && ((byte[])d64).Length >= 8) mem = BitConverter.ToInt64((byte[])d64, 0);
                                if (mem == 0) {
                                    object d32 = clave.GetValue("HardwareInformation.MemorySize");
                                    // Casting through uint keeps sizes of 2 GB and more positive:
                                    // 0xC0000000 is negative as an int, but gives 3221225472
                                    // bytes, i.e. 3072 MB.
                                    if (d32 is int) mem = (uint)(int)d32;
                                    else if (d32 is byte[] && ((byte[])d32).Length >= 4) mem = BitConverter.ToUInt32((byte[])d32, 0);
                                }
                                long mb = mem / 1048576L;
                                // The largest card wins; on equal memory the first one read is
                                // kept.
                                if (mb > best.Item2) best = Tuple.Create(nombre, mb);
                            }
                        } catch { }
                    }
                }
            } catch { }
            return best;
        }
        // GPU desde 3,5 GB de VRAM. Con menos, la CPU es más rápida.
        static bool WantGpu() { return Gpu().Item2 >= 3500; }

        /// <summary>Qué motor está instalado: cpu | vulkan. Lo fija la instalación,
        /// no la detección en vivo (que flotaba entre instalar y abrir el Asistente).</summary>
        static string EngineFile { get { return Path.Combine(Tools, "motor.txt"); } }
        static string Engine() {
            // A missing file means "cpu"; only Install writes it, after a successful extraction.
            return File.Exists(EngineFile) ? File.ReadAllText(EngineFile).Trim() : "cpu";
        }

        /// <summary>El modelo que rinde mejor en ESTA máquina: el más grande que
        /// quepa de los tres mayores; si no, según la VRAM y la RAM (en CPU las más
        /// pequeñas son las útiles).</summary>
        static string Recommended() {
            // The three largest models are tried in order and the first that Fits wins. Otherwise:
            // "potente" with at least 7000 MB of VRAM, "ligera" with at least 11000 MB of RAM or
            // unknown RAM, else "rapida". Example: 16000 MB RAM and 4000 MB VRAM: none of the
            // three fit, VRAM is under 7000, so "ligera".
            Tuple<string, long> gpu = Gpu();
            ulong ram = RamMb();
            foreach (string id in new[] { "grafica", "maxima", "experta" }) {
                if (Fits(SpecOf(id))) return id;
            }
            if (gpu.Item2 >= 7000) return "potente";
            if (ram == 0 || ram >= 11000) return "ligera";
            return "rapida";
        }

        static string ServerExe() {
            // The search is recursive because zips extract into bin-<ticks> folders with their own
            // layout. llama.exe is preferred over llama-server.exe, and "" stands for "not
            // installed" throughout.
            if (!Directory.Exists(Tools)) return "";
            return Directory.GetFiles(Tools, "llama.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? Directory.GetFiles(Tools, "llama-server.exe", SearchOption.AllDirectories).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Written after a successful extraction; present with no executable found, it is read as
        /// the program having been deleted (Info "blocked", EnsureServer's message).
        /// </summary>
        static string Marker { get { return Path.Combine(Tools, "programa-instalado.txt"); } }

        /// <summary>Abre la carpeta del programa en el Explorador (para excluirla
        /// del antivirus, que es la causa de que se borre sola).</summary>
        public static string OpenFolder() {
            // Created first so Explorer opens the folder even before any install; the result is
            // always "ok".
            Directory.CreateDirectory(Tools);
            Process.Start("explorer.exe", "\"" + Tools + "\"");
            return "ok";
        }

        static string Norm(string model) {
            // Public entry points run ids through this, so file names and slot file names only
            // ever come from the catalogue.
            return Specs.Any(s => s.Id == model) ? model : "ligera";
        }

        public static string Info() {
            // Builds the status JSON for the interface by hand: strings go through Bridge.Json,
            // numbers and booleans are written raw.
            string[] all = Specs.Select(s => s.Id).ToArray();
            string[] have = all.Where(m => HasNew(m) || HasOld(m)).ToArray();
            // "models" counts files under either name; "old" lists models present only under the
            // old name.
            string[] cold = all.Where(m => !HasNew(m) && HasOld(m)).ToArray(); // hay que redescargarlo (cambió el repo)
            Tuple<string, long> gpu = Gpu();
            ulong ram = 0;
            try { ram = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1048576UL; } catch { }
            bool running;
            // Read under Gate so _server isn't swapped mid-check; "loaded" reports _serverModel
            // only while the process is running.
            lock (Gate) running = _server != null && !_server.HasExited;
            // Se instaló alguna vez pero ya no está: lo borró el antivirus.
            bool removed = ServerExe().Length == 0 && File.Exists(Marker);
            return "{\"program\":" + (ServerExe().Length > 0 ? "true" : "false")
                + ",\"blocked\":" + (removed ? "true" : "false")
                + ",\"folder\":" + Bridge.Json(Tools)
                + ",\"models\":[" + string.Join(",", have.Select(m => "\"" + m + "\"")) + "]"
                + ",\"old\":[" + string.Join(",", cold.Select(m => "\"" + m + "\"")) + "]"
                + ",\"gpu\":" + Bridge.Json(gpu.Item1) + ",\"vramMb\":" + gpu.Item2
                + ",\"engine\":" + Bridge.Json(Engine())
                + ",\"gpuOn\":" + (Engine() == "vulkan" && !_gpuOff ? "true" : "false")
                + ",\"recommended\":" + Bridge.Json(Recommended())
                + ",\"install\":" + Bridge.Json(_install)
                + ",\"running\":" + (running ? "true" : "false")
                + ",\"loaded\":" + Bridge.Json(running ? _serverModel : "")
                + ",\"ramMb\":" + ram + ",\"cores\":" + Environment.ProcessorCount
                + ",\"diskFreeMb\":" + DiskFreeMb()
                + ",\"fits\":[" + string.Join(",", Specs.Where(Fits).Select(s => "\"" + s.Id + "\"")) + "]"
                + ",\"error\":" + Bridge.Json(_lastLog) + "}";
        }

        /// <summary>Descarga (o actualiza) el programa y el modelo en segundo plano.</summary>
        public static string Install(string model) {
            // Checks run in this order: normalise the id, refuse a second install, then memory and
            // disk, all before any thread starts.
            model = Norm(model);
            if (_install.StartsWith("descargando")) return "ok";
            Spec spec = SpecOf(model);
            // Avisar acá, sin descargar 10 GB para que el programa falle al cargar
            if (!Fits(spec)) {
                string msg = "error: esta computadora no tiene memoria suficiente para la IA "
                    + model + (spec.MinVramMb > 0
                        ? " (necesita una tarjeta de video de " + (spec.MinVramMb / 1000) + " GB)"
                        : " (necesita " + Math.Round(spec.MinRamMb / 1000.0) + " GB de RAM)");
                _install = msg; return msg;
            }
            // Si ya se bajó una parte, su .part cuenta: la descarga se retoma desde donde iba
            string partPath = Path.Combine(Tools, NewFile(model) + ".part");
            // Example: "experta" needs 16.9*1024 + 2048 ≈ 19354 MB. With 5000 MB already in the
            // .part file, about 14354 MB free is enough. The check is skipped when the model is
            // already present or free space is unknown (-1).
            long yaBajado = File.Exists(partPath) ? new FileInfo(partPath).Length / 1048576L : 0;
            long libre = DiskFreeMb();
            if (!HasNew(model) && libre >= 0 && libre + yaBajado < spec.Gb * 1024 + 2048)
                return _install = "error: no hay espacio en el disco (" + spec.Size + " más 2 GB libres)";
            // Set before the thread starts, so Info shows it at once and a second call sees the
            // "descargando" prefix.
            _install = "descargando el programa…";
            var th = new Thread(() => {
                try {
                    // OR-ing keeps the protocols already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; // TLS 1.2 no viene activado
                    Directory.CreateDirectory(Tools);
                    // Programa: si no está, o si ahora hay GPU y el instalado es de CPU.
                    string engine = WantGpu() ? "vulkan" : "cpu";
                    // The program is reinstalled when it is missing, when a GPU is wanted but the
                    // installed engine isn't Vulkan, or before a big model's first download. An
                    // installed Vulkan engine is never replaced by a CPU one here.
                    if (ServerExe().Length == 0 || (engine == "vulkan" && Engine() != "vulkan") || (SpecOf(model).Big && !HasNew(model))) {
                        string zipPath = Path.Combine(Tools, "llama.zip");
                        File.Delete(zipPath); // lo cortado de un intento anterior puede ser de otra versión
                        // The zip is fetched before the server is stopped, so a running server
                        // keeps answering during the download.
                        Download(FindLlamaZip(engine), zipPath, "el programa");
                        lock (Gate) StopLocked(); // el archivo está en uso mientras corre
                        // Runs only after StopLocked, since the running executable keeps its
                        // folder in use.
                        foreach (string vieja in Directory.GetDirectories(Tools, "bin-*")) {
                            try { Directory.Delete(vieja, true); } catch { } // la del motor anterior, ya no sirve
                        }
                        // Each install gets a new folder name from the current ticks.
                        ZipFile.ExtractToDirectory(zipPath, Path.Combine(Tools, "bin-" + DateTime.Now.Ticks));
                        File.WriteAllText(Marker, DateTime.Now.ToString("s")); // para saber si el antivirus lo borra después
                        File.WriteAllText(EngineFile, engine); // motor fijo hasta la próxima reinstalación
                        _gpuOff = false;                       // motor nuevo: GPU disponible de nuevo
                        File.Delete(zipPath);
                    }
                    // Modelo
                    if (!HasNew(model)) {
                        // The model is written to ".part", so HasNew stays false and the download
                        // can resume until Download returns complete.
                        string dest = Path.Combine(Tools, NewFile(model));
                        string part = dest + ".part";
                        Download(ModelUrl(model), part, "la IA (" + ModelSize(model) + ")");
                        // If this model is the one loaded, the server is stopped before the file
                        // is swapped in.
                        lock (Gate) { if (_serverModel == model) StopLocked(); }
                        File.Move(part, dest);
                        try { if (HasOld(model)) File.Delete(Path.Combine(Tools, OldFile(model))); } catch { }
                        // The saved KV cache belongs to the previous file, so it is discarded.
                        try { File.Delete(Path.Combine(Memory, model + ".bin")); } catch { }
                    }
                    // Reached only after both steps. Any exception instead leaves "error: …",
                    // which Info shows and which no longer blocks a retry.
                    _install = "listo";
                } catch (Exception e) { _install = "error: " + e.Message; }
            }) { IsBackground = true };
            th.Start();
            return "ok";
        }

        /// <summary>El programa se baja de las últimas versiones de llama.cpp en
        /// GitHub: la de Vulkan si se usa la tarjeta gráfica; si no, o si no la
        /// hay, la de CPU (o la AVX2).</summary>
        static string FindLlamaZip(string engine) {
            using (var c = new WebClient()) {
                c.Headers.Add("User-Agent", "MelriVan");
                // Fetches the ten newest releases as raw JSON text; each regex takes the first
                // matching asset URL in response order.
                string json = c.DownloadString(Site("https://api.github.com") + "/repos/ggml-org/llama.cpp/releases?per_page=10");
                if (engine == "vulkan") {
                    // Vulkan is tried first only when asked for, then the CPU build, then the AVX2
                    // build.
                    Match v = Regex.Match(json, "\"browser_download_url\"\\s*:\\s*\"(https://[^\"]+/llama-b\\d+-bin-win-vulkan-x64\\.zip)\"");
                    if (v.Success) return v.Groups[1].Value;
                }
                Match m = Regex.Match(json, "\"browser_download_url\"\\s*:\\s*\"(https://[^\"]+/llama-b\\d+-bin-win-cpu-x64\\.zip)\"");
                if (!m.Success) m = Regex.Match(json, "\"browser_download_url\"\\s*:\\s*\"(https://[^\"]+/llama-b\\d+-bin-win-avx2-x64\\.zip)\"");
                // Install's thread catches this and shows it as the install error.
                if (!m.Success) throw new Exception("no se encontró el programa llama.cpp en GitHub");
                return m.Groups[1].Value;
            }
        }

        /// <summary>Reintenta solo: los servidores cortan conexiones lentas
        /// después de un rato y la descarga reanuda donde iba, no vuelve a cero.</summary>
        static void Download(string url, string file, string what) {
            // Up to 30 attempts: the filter catches attempts 1 to 29, and the 30th failure
            // propagates. Waits grow 5 s per attempt up to 60 s (5, 10, … 55, 60, 60). The partial
            // file is kept between attempts, so each retry resumes.
            int intento = 1;
            while (true) {
                try { DownloadOnce(url, file, what); break; } catch (Exception) when (intento < 30) {
                    _install = "descargando " + what + "… se cortó, reintentando (" + intento + ")";
                    Thread.Sleep(Math.Min(60, intento * 5) * 1000);
                }
                intento++;
            }
        }

        static void DownloadOnce(string url, string file, string what) {
            // Bytes already on disk become the start of the requested Range.
            long existing = File.Exists(file) ? new FileInfo(file).Length : 0;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "MelriVan";
            req.AllowAutoRedirect = true;
            req.Timeout = 60000;
            req.ReadWriteTimeout = 120000; // 2 min sin datos = se cortó
            if (existing > 0) req.AddRange(existing);
            using (var resp = (HttpWebResponse)req.GetResponse()) {
                // A 200 answer instead of 206 resets the count, so FileMode.Create truncates and
                // the file is written from zero.
                if (existing > 0 && resp.StatusCode != HttpStatusCode.PartialContent) existing = 0; // el servidor ignoró el rango
                // Total is the remaining Content-Length plus the bytes already present; -1 when no
                // length is sent, which disables the percentage and the completeness check.
                long total = resp.ContentLength > 0 ? resp.ContentLength + existing : -1;
                using (Stream input = resp.GetResponseStream())
                using (var output = new FileStream(file, existing > 0 ? FileMode.Append : FileMode.Create,
                                                  FileAccess.Write, FileShare.None, 1048576)) {
                    byte[] buf = new byte[1048576];
                    long done = existing;
                    DateTime stepped = DateTime.MinValue;
                    int r;
                    while ((r = input.Read(buf, 0, buf.Length)) > 0) {
                        output.Write(buf, 0, r);
                        done += r;
                        // Status updates are throttled to about every 700 ms; stepped starts at
                        // MinValue so the first chunk updates at once. Example: 524288000 of
                        // 1048576000 bytes shows "50 % (500 de 1000 MB)".
                        if ((DateTime.Now - stepped).TotalMilliseconds > 700) {
                            stepped = DateTime.Now;
                            _install = total <= 0
                                ? "descargando " + what + "… " + (done / 1048576) + " MB"
                                : "descargando " + what + "… " + (done * 100 / total) + " % ("
                                  + (done / 1048576) + " de " + (total / 1048576) + " MB)";
                        }
                    }
                    // A stream that ends early throws, so Download retries and resumes from the
                    // partial file.
                    if (total > 0 && done < total) throw new IOException("descarga incompleta");
                }
            }
        }

        /// <summary>Borra el modelo para liberar disco. Si es el cargado lo baja.</summary>
        public static string Remove(string model) {
            model = Norm(model);
            // Si es el modelo cargado, se para el servidor antes de borrarlo
            lock (Gate) { if (_serverModel == model) StopLocked(); }
            try {
                if (HasNew(model)) File.Delete(Path.Combine(Tools, NewFile(model)));
                if (HasOld(model)) File.Delete(Path.Combine(Tools, OldFile(model)));
                // Failure to delete saved memory is ignored; other delete failures come back as
                // "error: …".
                try { File.Delete(Path.Combine(Memory, model + ".bin")); } catch { }
                return "ok";
            } catch (Exception e) { return "error: " + e.Message; }
        }

        // ---------------------------------------------------------- servidor
        static bool Healthy() {
            // Any exception, including a non-success status (HttpWebRequest throws on those),
            // counts as not ready within 1.5 s. "Not listening" and "still loading" therefore look
            // alike.
            try {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/health");
                req.Timeout = 1500;
                using (var r = (HttpWebResponse)req.GetResponse()) return r.StatusCode == HttpStatusCode.OK;
            } catch { return false; }
        }

        /// <summary>Arranca el servidor con el modelo pedido y espera a que cargue
        /// el modelo a la memoria.</summary>
        static void EnsureServer(string model) {
            // Marks that this call launched the process, so only then is saved memory restored
            // once the server is up.
            bool fresh = false; // recién cargado => restaurar su memoria guardada
            lock (Gate) {
                // Returns at once when the same model's process is still alive; otherwise the old
                // model's memory is saved and its process killed before the new launch.
                if (_server != null && !_server.HasExited && _serverModel == model) return;
                fresh = true;
                if (_server != null && !_server.HasExited) Slot("save", _serverModel); // la memoria del otro modelo
                StopLocked();
                string exe = ServerExe();
                if (exe.Length == 0) throw new Exception(
                    File.Exists(Marker) ? "el antivirus borró el programa de la IA. Mira Asistente → IA en esta computadora"
                                        : "falta instalar la IA de esta computadora");
                string gguf = ModelFile(model);
                if (!File.Exists(gguf)) throw new Exception("falta descargar el modelo " + model);
                Spec spec = SpecOf(model);
                if (!Fits(spec)) throw new Exception("esta computadora no tiene memoria suficiente para la IA " + model);
                // Half the logical cores, clamped to 2..16: 12 cores give 6, 2 cores give 2, 64
                // cores give 16.
                int threads = Math.Max(2, Math.Min(16, Environment.ProcessorCount / 2));
                // llama.exe lleva el subcomando "serve"; llama-server.exe no
                bool nuevoLlama = Path.GetFileName(exe).Equals("llama.exe", StringComparison.OrdinalIgnoreCase);
                // -ngl 99 offloads the layers to the card; it is added only when the installed
                // engine is Vulkan and no crash has disabled it.
                string gpu = Engine() == "vulkan" && !_gpuOff ? " -ngl 99" : ""; // con Vulkan corren las tarjetas AMD/Intel/NVIDIA
                // Un MoE que no cabe en la tarjeta deja sus expertos en la RAM
                // (--cpu-moe) y el resto en la de video: así corre a velocidad útil.
                if (gpu.Length > 0 && spec.Moe && Gpu().Item2 < spec.Gb * 1024 + 1500) gpu += " --cpu-moe";
                int ctx = spec.Big ? 8192 : 4096; // caben los adjuntos de archivos
                _usedGpu = gpu.Length > 0;
                // "-np 1" gives a single slot, which Slot addresses as slot 0; --slot-save-path is
                // where "<model>.bin" files go.
                var psi = new ProcessStartInfo(exe,
                    (nuevoLlama ? "serve " : "") + "-m \"" + gguf + "\" --host 127.0.0.1 --port " + Port
                    + " -c " + ctx + " -np 1 -t " + threads + gpu + " --jinja --slot-save-path \"" + Memory + "\"") {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                // Cleared so any reported error line belongs to this launch.
                _lastLog = "";
                _server = Process.Start(psi);
                // Lower priority is applied where allowed; if setting it fails, the launch
                // continues anyway.
                try { _server.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                // Standard output is drained and discarded, so the redirected pipe never fills and
                // stalls the process.
                _server.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                _server.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data != null && Regex.IsMatch(e.Data, "error|failed|out of memory", RegexOptions.IgnoreCase))
                        _lastLog = e.Data;
                };
                // Asynchronous reads start only after both handlers are attached.
                _server.BeginOutputReadLine();
                _server.BeginErrorReadLine();
                _serverModel = model;
                _memorySaved = false;
                Directory.CreateDirectory(Memory);
                // The idle watcher is started only once, on the first launch.
                if (_idle == null) { _idle = new Thread(IdleLoop) { IsBackground = true }; _idle.Start(); }
            }
            // Esperar fuera del lock (cargar 9 GB tarda)
            DateTime start = DateTime.Now, limite = start.AddSeconds(SpecOf(model).Big ? 900 : 300);
            while (DateTime.Now < limite) {
                if (Healthy()) {
                    // Recién cargado: restaurar la memoria guardada de este modelo
                    if (fresh && File.Exists(Path.Combine(Memory, model + ".bin")))
                        Slot("restore", model);
                    return;
                }
                bool reintentar = false;
                lock (Gate) {
                    // An exit after a GPU launch, with GPU not yet disabled, sets _gpuOff. The
                    // recursive launch then has no GPU flags, so this retry happens at most once.
                    if (_server != null && _server.HasExited && _usedGpu && !_gpuOff) { // se cayó con la tarjeta: reintento solo en CPU
                        _gpuOff = true; StopLocked(); reintentar = true;
                    }
                }
                if (reintentar) { EnsureServer(model); return; }
                // Any other exit ends the wait. The message separates a deleted executable from
                // other failures and adds the last error line when there is one.
                lock (Gate) { if (_server == null || _server.HasExited)
                    throw new Exception(ServerExe().Length == 0
                        ? "el antivirus borró el programa de la IA mientras arrancaba. Mira Asistente → IA en esta computadora"
                        : "la IA no pudo arrancar" + (_lastLog.Length > 0 ? ": " + _lastLog : " (¿poca memoria RAM?)")); }
                // Polls health every 500 ms until the deadline.
                Thread.Sleep(500);
            }
            throw new Exception("la IA tardó demasiado en cargar");
        }

        /// <summary>Apaga el servidor si pasa media hora sin que nadie lo use:
        /// el modelo y su memoria no ocupan la RAM en vano.</summary>
        static void IdleLoop() {
            while (true) {
                // Checked once a minute, so shutdown comes between 30 and 31 minutes after the
                // last use.
                Thread.Sleep(60000);
                lock (Gate) {
                    if (_server != null && !_server.HasExited
                        && (DateTime.Now - _lastUse).TotalMinutes > 30) {
                        // Saved under Gate before the kill, so no launch can start between save
                        // and stop.
                        Slot("save", _serverModel); // la memoria de la conversación sobrevive al apagado
                        StopLocked();
                    }
                }
            }
        }

        /// <summary>
        /// Caller must hold Gate. Kill failures are ignored, and clearing _serverModel makes the
        /// next EnsureServer launch anew. It saves nothing: callers that keep memory call Slot
        /// first.
        /// </summary>
        static void StopLocked() {
            try { if (_server != null && !_server.HasExited) _server.Kill(); } catch { }
            if (_server != null) _server.Dispose();
            _server = null;
            _serverModel = "";
        }

        /// <summary>Cerrando Nova.</summary>
        public static void Stop() {
            // Saves the loaded model's memory before the kill, unlike a plain StopLocked.
            lock (Gate) {
                if (_server != null && !_server.HasExited) Slot("save", _serverModel);
                StopLocked();
            }
        }

        /// <summary>Guarda o restaura la memoria del chat (KV cache) en disco, un
        /// archivo por modelo: así sobrevive a reinicios.</summary>
        static void Slot(string action, string model) {
            // With no model loaded there is nothing to save or restore.
            if (model.Length == 0) return;
            try {
                var req = (HttpWebRequest)WebRequest.Create(
                    "http://127.0.0.1:" + Port + "/slots/0?action=" + action);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 120000;
                req.ReadWriteTimeout = 120000;
                // Ids come from the catalogue through Norm, so building the JSON by concatenation
                // needs no escaping.
                byte[] data = Encoding.UTF8.GetBytes("{\"filename\":\"" + model + ".bin\"}");
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    if (action == "save") _memorySaved = true;
            } catch { }
        }

        /// <summary>Consulta asíncrona: devuelve un id al instante y la respuesta
        /// queda guardada para consultarla después.</summary>
        public static string Ask(string model, string requestJson) {
            // Returns the id at once; the work runs on its own background thread, which may first
            // have to launch or switch the server.
            model = Norm(model);
            string id = Guid.NewGuid().ToString("N");
            // Updated before the thread starts, so the idle watcher counts from this request.
            _lastUse = DateTime.Now;
            var th = new Thread(() => {
                try {
                    EnsureServer(model);
                    var req = (HttpWebRequest)WebRequest.Create(
                        "http://127.0.0.1:" + Port + "/v1/chat/completions");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // A 15-minute limit on both the connection and reads, for long generations.
                    req.Timeout = 900000;          // hasta 15 min generando
                    req.ReadWriteTimeout = 900000;
                    byte[] data = Encoding.UTF8.GetBytes(requestJson);
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        Results[id] = "ok:" + sr.ReadToEnd();
                    // Primera respuesta: guardar la memoria para la próxima
                    if (!_memorySaved) Slot("save", model);
                } catch (WebException we) when (we.Response != null) {
                    // An HTTP error with a body stores the server's own error text after "error:
                    // ".
                    using (var sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                        Results[id] = "error: " + sr.ReadToEnd();
                } catch (Exception e) {
                    Results[id] = "error: " + e.Message;
                } finally { _lastUse = DateTime.Now; }
            }) { IsBackground = true };
            th.Start();
            return id;
        }

        /// <summary>"" si aún se está generando; respuesta, o "error: …".</summary>
        public static string Result(string id) {
            string r;
            // TryRemove hands each answer out once; "" means still running, but also an unknown or
            // already-read id.
            return Results.TryRemove(id, out r) ? r : "";
        }
    }
}
