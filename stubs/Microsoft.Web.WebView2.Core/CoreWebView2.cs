// Sustituto de Microsoft.Web.WebView2.Core para los sistemas que no son Windows; no es el runtime
// de WebView2. Solo los miembros que usan Program.cs y el control de WinForms. El trabajo lo hace
// el Chromium de Debian (paquete chromium), sin ventana, por el protocolo DevTools.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Only All exists in this stub, unlike WebView2, whose enum also lists resource kinds such as
    /// Document, Image and Script that narrow a filter.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    /// <summary>
    /// Has no members in this stub, unlike WebView2, whose options carry settings such as
    /// additional browser arguments and language.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase, Headers;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        /// <summary>
        /// Handled is never read in this stub, unlike WebView2, where setting it to true keeps the
        /// new window from opening.
        /// </summary>
        public bool Handled { get; set; }
    }

    /// <summary>
    /// Carries no members in this stub, unlike WebView2, whose arguments report IsSuccess,
    /// WebErrorStatus and NavigationId.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2Environment
    {
        internal string Browser, UserDataFolder;

        // El Chromium de la carpeta dada o del PATH; sin el, falla como WebView2 sin su runtime.
        static string FindBrowser(string folder)
        {
            string dirs = folder ?? Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string d in dirs.Split(Path.PathSeparator))
            {
                string p = Path.Combine(d, "chromium");
                if (d.Length > 0 && File.Exists(p)) return p;
            }
            // Throws FileNotFoundException in this stub, where WebView2 throws
            // WebView2RuntimeNotFoundException when no runtime is installed.
            throw new FileNotFoundException("No se encontro Chromium (paquete chromium), que hace aqui de runtime de WebView2");
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            var psi = new ProcessStartInfo(FindBrowser(browserExecutableFolder), "--version")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                // "Chromium 156.0.8078.129 built on Debian ..."
                string[] w = p.StandardOutput.ReadToEnd().Trim().Split(' ');
                p.WaitForExit();
                return w.Length > 1 ? w[1] : w[0];
            }
        }

        /// <summary>
        /// The options argument is ignored in this stub, unlike WebView2, which applies those
        /// settings to the browser it starts.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment
            {
                Browser = FindBrowser(browserExecutableFolder), UserDataFolder = userDataFolder
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse
            {
                Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers
            };
        }
    }

    public class CoreWebView2
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly SemaphoreSlim _sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> _calls =
            new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly List<object> _patterns = new List<object>();
        SynchronizationContext _ui;
        Process _browser;
        int _lastId;

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Todos los eventos de DevTools, para el control (los fotogramas de Page.startScreencast).
        internal event Action<string, Dictionary<string, object>> DevToolsEvent;

        // Arranca Chromium sin ventana al tamano del control y se conecta a su pagina. Los eventos
        // se lanzan en el contexto de sincronizacion de quien llama, el hilo de la interfaz.
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env, int width, int height)
        {
            var core = new CoreWebView2 { _ui = SynchronizationContext.Current ?? new SynchronizationContext() };
            // sh espera en la entrada estandar: al cerrarla Close, o al terminar este proceso de
            // cualquier modo, termina Chromium. Solo Chromium escribe en la salida de errores.
            var psi = new ProcessStartInfo("/bin/sh", "-c \"\\\"$0\\\" \\\"$@\\\" & exec 2>&-; read _; kill $!\" \"" + env.Browser +
                "\" --headless --remote-debugging-port=0 --window-size=" + width + "," + height +
                (env.UserDataFolder != null ? " \"--user-data-dir=" + env.UserDataFolder + "\"" : "") +
                (Environment.UserName == "root" ? " --no-sandbox" : "") +
                " --disable-gpu --no-first-run --disable-background-networking --disable-component-update" +
                " --disable-sync about:blank")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true
            };
            var listening = new TaskCompletionSource<string>();
            core._browser = new Process { StartInfo = psi };
            core._browser.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                const string mark = "DevTools listening on ";
                if (e.Data == null) listening.TrySetException(new IOException("Chromium termino al arrancar"));
                else if (e.Data.StartsWith(mark)) listening.TrySetResult(e.Data.Substring(mark.Length));
            };
            core._browser.Start();
            core._browser.BeginErrorReadLine();

            var browserUri = new Uri(await listening.Task.ConfigureAwait(false));
            string pageUri = null;
            using (var wc = new WebClient { Proxy = null })
            {
                string list = await wc.DownloadStringTaskAsync("http://" + browserUri.Authority + "/json/list").ConfigureAwait(false);
                foreach (Dictionary<string, object> t in (object[])Json.DeserializeObject(list))
                    if ((string)t["type"] == "page") pageUri = (string)t["webSocketDebuggerUrl"];
            }
            core._ws.Options.Proxy = null;
            await core._ws.ConnectAsync(new Uri(pageUri), CancellationToken.None).ConfigureAwait(false);
            _ = Task.Run(core.ReceiveAsync);
            await core.Send("Page.enable").ConfigureAwait(false);
            await core.Send("Emulation.setDeviceMetricsOverride", new { width, height, deviceScaleFactor = 1, mobile = false }).ConfigureAwait(false);
            return core;
        }

        internal void Close()
        {
            try { _browser.StandardInput.Close(); } catch { }
        }

        internal async Task<Dictionary<string, object>> Send(string method, object args = null)
        {
            var call = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (_calls) { id = ++_lastId; _calls[id] = call; }
            byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(new { id, method, @params = args ?? new object() }));
            await _sending.WaitAsync().ConfigureAwait(false);
            try { await _ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { _sending.Release(); }
            return await call.Task.ConfigureAwait(false);
        }

        async Task ReceiveAsync()
        {
            var buf = new byte[1 << 16];
            var msg = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(msg.ToArray()));
                    msg.SetLength(0);
                    object id, err;
                    if (m.TryGetValue("id", out id))
                    {
                        TaskCompletionSource<Dictionary<string, object>> call;
                        lock (_calls) { call = _calls[(int)id]; _calls.Remove((int)id); }
                        if (m.TryGetValue("error", out err))
                            call.TrySetException(new InvalidOperationException(Json.Serialize(err)));
                        else
                            call.TrySetResult((Dictionary<string, object>)m["result"]);
                    }
                    else
                    {
                        _ui.Post(delegate { OnEvent((string)m["method"], (Dictionary<string, object>)m["params"]); }, null);
                    }
                }
            }
            catch (Exception) { }
            lock (_calls)
            {
                foreach (var call in _calls.Values) call.TrySetException(new IOException("Chromium cerro la conexion"));
                _calls.Clear();
            }
        }

        void OnEvent(string method, Dictionary<string, object> p)
        {
            if (method == "Fetch.requestPaused")
            {
                var req = (Dictionary<string, object>)p["request"];
                var e = new CoreWebView2WebResourceRequestedEventArgs
                {
                    Request = new CoreWebView2WebResourceRequest { Uri = (string)req["url"], Method = (string)req["method"] }
                };
                if (WebResourceRequested != null) WebResourceRequested(this, e);
                CoreWebView2WebResourceResponse r = e.Response;
                if (r == null)
                {
                    _ = Send("Fetch.continueRequest", new { requestId = p["requestId"] });
                    return;
                }
                var headers = new List<object>();
                foreach (string line in (r.Headers ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int c = line.IndexOf(':');
                    if (c > 0) headers.Add(new { name = line.Substring(0, c).Trim(), value = line.Substring(c + 1).Trim() });
                }
                var body = new MemoryStream();
                if (r.Content != null) r.Content.CopyTo(body);
                _ = Send("Fetch.fulfillRequest", new
                {
                    requestId = p["requestId"], responseCode = r.StatusCode, responsePhrase = r.ReasonPhrase,
                    responseHeaders = headers, body = Convert.ToBase64String(body.ToArray())
                });
            }
            else if (method == "Page.loadEventFired" && NavigationCompleted != null)
            {
                NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs());
            }
            else if (method == "Page.windowOpen" && NewWindowRequested != null)
            {
                NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)p["url"] });
            }
            if (DevToolsEvent != null) DevToolsEvent(method, p);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var r = await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }).ConfigureAwait(false);
            return (string)r["identifier"];
        }

        /// <summary>
        /// The resourceContext argument is ignored in this stub, so a filter matches every kind of
        /// request for its URL pattern, unlike WebView2, which matches only the given kind. Each
        /// call re-sends the whole pattern list because Fetch.enable replaces the patterns sent
        /// before.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            _patterns.Add(new { urlPattern = uri });
            _ = Send("Fetch.enable", new { patterns = _patterns });
        }

        public void Navigate(string uri)
        {
            _ = Send("Page.navigate", new { url = uri });
        }

        // Como WebView2: el resultado en JSON; undefined, o un error del script, como null.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true }).ConfigureAwait(false);
            object v;
            if (r.ContainsKey("exceptionDetails") || !((Dictionary<string, object>)r["result"]).TryGetValue("value", out v))
                return "null";
            return Json.Serialize(v);
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var r = await Send("Page.captureScreenshot", new { format = imageFormat.ToString().ToLowerInvariant() }).ConfigureAwait(false);
            byte[] b = Convert.FromBase64String((string)r["data"]);
            imageStream.Write(b, 0, b.Length);
        }
    }
}
