/*
 * Hosts an HTML page embedded as a manifest resource in a WinForms window with a WebView2 control,
 * and answers the page's own requests from memory through a request filter. Main loads the page
 * bytes and hooks assembly resolution so the WebView2 managed assemblies come from resources. It
 * then either writes a hash or a resource listing and exits, or calls RunHost. RunHost extracts
 * the native loader, builds the form, and on Shown creates the environment, registers handlers and
 * navigates. In test mode the first completed navigation runs RunInPageTest, which polls the page,
 * injects a harness, writes a report and exits; static fields carry page bytes, the reference
 * script, a counter and a timestamped log between these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program
{
    /// <summary>
    /// Manifest resource names passed to ReadRes: the html is mandatory, the jpg optional, the two
    /// managed DLLs are read by Resolve and the native loader by TryExtractLoader.
    /// </summary>
    const string RES_PILL = "pill.html";
    const string RES_FONDO = "fondo.jpg";
    const string RES_CORE = "v2core.dll";
    const string RES_WINFORMS = "v2winforms.dll";
    const string RES_LOADER = "v2loader.dll";
    /// <summary>
    /// Uppercase hex digest compared with Sha256 of the page; it only feeds the IDENTITY_MATCH line
    /// of the test report and never decides whether the page is served.
    /// </summary>
    const string ACCEPTED_SHA = "8F4E0F79EB8A4DF50A1CADE3F0BE7AE1DB5CB4004AC9124E1AEE03A7FABAC59A";

    /// <summary>
    /// Started first thing in Main, so every T_..._MS log entry is milliseconds since process
    /// start.
    /// </summary>
    static readonly Stopwatch _sw = new Stopwatch();
    /// <summary>
    /// _pill holds the embedded page, _fondo the optional jpg (null when absent), _ref the bytes of
    /// the file named by the second --test argument, served as /__ref.js.
    /// </summary>
    static byte[] _pill, _fondo, _ref;
    static string _refPath;
    static int _req8793;
    /// <summary>
    /// Ordered list of timing marks and every intercepted request, copied into the test report at
    /// the end.
    /// </summary>
    static List<string> _log;

    // KERNEL32: carga del loader desde una copia temporal. SetDllDirectory hace
    // que el directorio temporal entre en la busqueda de dependencias de esa
    // copia del loader.
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr LoadLibrary(string lpFileName);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string lpPathName);

    /// <summary>
    /// Elapsed milliseconds since _sw.Start in Main, used as the timestamp in every log entry.
    /// </summary>
    static long MS() { return _sw.ElapsedMilliseconds; }

    /// <summary>
    /// WinForms and the WebView2 control must run on a single-threaded apartment UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        _sw.Start();
        // Registered before any WebView2 type is touched, so when the runtime cannot find the
        // WebView2 managed assemblies on disk it asks Resolve, which loads them from resources.
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        // The page is the one mandatory resource; without it the process exits with code 5 before
        // any window or log exists.
        try { _pill = ReadRes(RES_PILL); }
        catch (Exception) { return 5; }
        // A missing jpg leaves _fondo null, which makes /fondo.jpg answer 404 and the report show
        // FONDO_SERVED=False.
        _fondo = ReadResOrNull(RES_FONDO);
        _log = new List<string>();
        _log.Add("T_PROCESS_START_MS=" + MS());

        // Only the exact value "1" forces the no-runtime path; any other value, or no variable,
        // falls through to RunHost.
        string forceNoRuntime = Environment.GetEnvironmentVariable("PELNOTIX_TEST_NO_RUNTIME");

        // An unrecognised first argument falls through to the normal interactive run.
        if (args.Length >= 1)
        {
            if (args[0] == "--hash")
            {
                // --hash [file] writes the page digest plus a newline, defaulting to hash.txt in
                // the current directory; UTF-8 without BOM keeps the file to the hex text alone.
                string outFile = args.Length >= 2 ? args[1] : "hash.txt";
                File.WriteAllText(outFile, Sha256(_pill) + Environment.NewLine,
                    new UTF8Encoding(false));
                return 0;
            }
            if (args[0] == "--list")
            {
                // --list writes one line per manifest resource, name, tab and length, which shows
                // whether the resource names above are embedded.
                string outFile = args.Length >= 2 ? args[1] : "res.txt";
                File.WriteAllText(outFile, ListRes(), new UTF8Encoding(false));
                return 0;
            }
            if (args[0] == "--test")
            {
                // --test [ref] [out] [shot] takes positional, optional arguments, so a screenshot
                // path needs the two before it. A ref path that does not exist leaves _ref null;
                // /__ref.js then gets 404 and the harness reports FATAL ref-load.
                _refPath = args.Length >= 2 ? args[1] : null;
                string outFile = args.Length >= 3 ? args[2] : null;
                string shot = args.Length >= 4 ? args[3] : null;
                if (_refPath != null && File.Exists(_refPath))
                    _ref = File.ReadAllBytes(_refPath);
                // The forced no-runtime branch in test mode writes to the out file and never shows
                // a dialog.
                if (forceNoRuntime == "1") return NoRuntime(true, outFile);
                return RunHost(true, outFile, shot);
            }
        }
        if (forceNoRuntime == "1") return NoRuntime(false, null);
        return RunHost(false, null, null);
    }

    /// <summary>
    /// Simulated missing-runtime path that always returns 5; in test mode it writes the message to
    /// outPath when one is given, otherwise it shows an error dialog.
    /// </summary>
    static int NoRuntime(bool test, string outPath)
    {
        string msg =
            "Este equipo no tiene instalado el runtime Microsoft Edge WebView2, "
            + "necesario para ejecutar la Pildora.\r\n\r\n"
            + "Instalelo desde:\r\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703";
        if (test)
        {
            if (outPath != null)
                File.WriteAllText(outPath,
                    "FATAL runtime: no-runtime (forced via PELNOTIX_TEST_NO_RUNTIME)\r\n" + msg + "\r\n",
                    new UTF8Encoding(false));
            return 5;
        }
        MessageBox.Show(msg, "PELNOTIX - Pildora Autonoma - contenedor WebView2",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 5;
    }

    /// <summary>
    /// Serves only the two WebView2 managed assemblies from resources; returning null for any other
    /// name lets normal resolution fail as usual. A missing resource makes ReadRes throw inside
    /// this handler.
    /// </summary>
    static Assembly Resolve(object sender, ResolveEventArgs args)
    {
        // AssemblyName parses the full display name, so version, culture and key token are ignored
        // and only the simple name is matched.
        AssemblyName n = new AssemblyName(args.Name);
        if (n.Name == "Microsoft.Web.WebView2.Core")
            return Assembly.Load(ReadRes(RES_CORE));
        if (n.Name == "Microsoft.Web.WebView2.WinForms")
            return Assembly.Load(ReadRes(RES_WINFORMS));
        return null;
    }

    /// <summary>
    /// Copies a whole manifest resource into a byte array; an unknown name throws instead of
    /// returning null.
    /// </summary>
    static byte[] ReadRes(string name)
    {
        Assembly a = Assembly.GetExecutingAssembly();
        // The name is matched exactly, so resources must be embedded under these logical names,
        // not namespace-prefixed ones.
        using (Stream s = a.GetManifestResourceStream(name))
        {
            if (s == null) throw new Exception("recurso ausente: " + name);
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    static byte[] ReadResOrNull(string name)
    {
        try { return ReadRes(name); } catch { return null; }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, the same form as ACCEPTED_SHA, so plain string equality
    /// works; for example byte 0x0A becomes "0a" and then "0A".
    /// </summary>
    static string Sha256(byte[] b)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(b);
            StringBuilder sb = new StringBuilder();
            foreach (byte x in h) sb.Append(x.ToString("x2"));
            return sb.ToString().ToUpperInvariant();
        }
    }

    static string ListRes()
    {
        Assembly a = Assembly.GetExecutingAssembly();
        StringBuilder sb = new StringBuilder();
        foreach (string n in a.GetManifestResourceNames())
        {
            using (Stream s = a.GetManifestResourceStream(n))
                sb.AppendLine(n + "\t" + s.Length + " bytes");
        }
        return sb.ToString();
    }

    /// <summary>
    /// UTF-8 body for the short plain-text 403 and 404 responses.
    /// </summary>
    static Stream ToStream(string s)
    {
        return new MemoryStream(Encoding.UTF8.GetBytes(s));
    }

    /// <summary>
    /// ExecuteScriptAsync returns the script result as JSON. Unq turns a JSON string literal back
    /// into plain text and returns any other JSON, such as numbers, null or objects, trimmed but
    /// otherwise unchanged. For example "\"R|abc\"" gives R|abc, "\"\"" gives an empty string, and
    /// a null argument also gives an empty string.
    /// </summary>
    static string Unq(string js)
    {
        if (js == null) return "";
        js = js.Trim();
        // Only text wrapped in double quotes is unescaped; the loop walks the characters between
        // the quotes.
        if (js.Length >= 2 && js[0] == '"' && js[js.Length - 1] == '"')
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i < js.Length - 1; i++)
            {
                char c = js[i];
                // Requiring a character before the closing quote means a backslash in last
                // position is copied as a plain backslash.
                if (c == '\\' && i + 1 < js.Length - 1)
                {
                    i++;
                    char e = js[i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'u':
                            if (i + 4 < js.Length)
                            {
                                sb.Append((char)Convert.ToInt32(js.Substring(i + 1, 4), 16));
                                i += 4;
                            }
                            break;
                        // For any other escape the character after the backslash is kept and the
                        // backslash dropped.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
        return js;
    }

    /// <summary>
    /// Writes the embedded native loader to a fixed temp folder under the file name
    /// WebView2Loader.dll and loads it, so the module is already in the process when the WebView2
    /// managed code asks for that name. Any exception, such as a failed write when the file is in
    /// use, comes back through err with false.
    /// </summary>
    static bool TryExtractLoader(out string err)
    {
        err = null;
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "pelnotix_pill_wv2");
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, "WebView2Loader.dll");
            File.WriteAllBytes(p, ReadRes(RES_LOADER));
            try { SetDllDirectory(dir); } catch { }
            IntPtr h = LoadLibrary(p);
            // GetLastWin32Error gives the LoadLibrary failure code because the import sets
            // SetLastError = true.
            if (h == IntPtr.Zero)
            {
                err = "LoadLibrary fallo (" + Marshal.GetLastWin32Error() + ")";
                return false;
            }
            return true;
        }
        catch (Exception ex) { err = ex.Message; return false; }
    }

    /// <summary>
    /// NoInlining keeps RunHost's WebView2 references out of Main's compiled code, so those types
    /// are only resolved once Main has registered Resolve.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int RunHost(bool test, string outPath, string shotPath)
    {
        string loaderErr;
        // A loader failure ends the run with 5 before any form exists; test mode without an out
        // path falls through to the dialog.
        if (!TryExtractLoader(out loaderErr))
        {
            if (test && outPath != null)
                File.WriteAllText(outPath, "FATAL loader: " + loaderErr, new UTF8Encoding(false));
            else
                MessageBox.Show("No se pudo preparar WebView2 (loader): " + loaderErr,
                    "PELNOTIX Pildora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 5;
        }

        // Both calls must come before the first form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Form form = new Form();
        form.Text = "PELNOTIX - Pildora Autonoma - contenedor WebView2";
        form.ClientSize = new Size(1100, 760);
        form.StartPosition = FormStartPosition.CenterScreen;
        WebView2 wv = new WebView2();
        wv.Dock = DockStyle.Fill;
        form.Controls.Add(wv);
        // Captured by the NavigationCompleted handler so the test starts only once, although later
        // navigations raise the event again.
        bool testStarted = false;

        // All WebView2 setup runs here, after the form is shown and the message loop is running.
        // Any exception in the chain ends the process through Environment.Exit(5) rather than
        // returning to Main.
        form.Shown += async delegate
        {
            _log.Add("T_WINDOW_SHOWN_MS=" + MS());
            try
            {
                // Throws when no runtime is installed, which the catch below turns into the
                // install message; the version itself is only logged.
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                _log.Add("RUNTIME_VERSION=" + version);

                // Fixed per-user data folder, so the browser profile persists across runs.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PELNOTIX", "PildoraContainer", "userdata");
                Directory.CreateDirectory(userData);

                // The environment is created first so the control uses this data folder; it is
                // also needed later for CreateWebResourceResponse.
                var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await wv.EnsureCoreWebView2Async(env);
                CoreWebView2 core = wv.CoreWebView2;
                _log.Add("T_WEBVIEW2_READY_MS=" + MS());

                // Awaited before Navigate, so the trap script is already registered for the first
                // document and sees its errors and timings from the start.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(ErrorTrap());

                // Only requests matching these two prefixes reach the handler below; all others
                // proceed over the network as usual.
                core.AddWebResourceRequestedFilter("https://pelnotix.pill/*", CoreWebView2WebResourceContext.All);
                core.AddWebResourceRequestedFilter("http://127.0.0.1:8793/*", CoreWebView2WebResourceContext.All);
                _log.Add("SERVE_MODE=memory");
                core.WebResourceRequested += delegate(object ss, CoreWebView2WebResourceRequestedEventArgs ee)
                {
                    string u = ee.Request.Uri;
                    // Every filtered request is logged with its method and URL before it is
                    // answered.
                    _log.Add(ee.Request.Method + " " + u);
                    if (u.StartsWith("http://127.0.0.1:8793/"))
                    {
                        _req8793++;
                        ee.Response = env.CreateWebResourceResponse(ToStream("blocked"), 403, "Blocked",
                            "Content-Type: text/plain");
                        return;
                    }
                    if (u.StartsWith("https://pelnotix.pill/"))
                    {
                        // Keeps the path from its leading slash and cuts any query, so
                        // /index.html?x=1 still serves the page.
                        string path = u.Substring("https://pelnotix.pill".Length);
                        int q = path.IndexOf('?');
                        if (q >= 0) path = path.Substring(0, q);
                        // Three aliases serve the same page bytes; each response wraps the shared
                        // array in a new MemoryStream, so responses never share a stream position.
                        if (path == "/" || path == "/index.html" || path == "/pill.html")
                        {
                            ee.Response = env.CreateWebResourceResponse(
                                new MemoryStream(_pill), 200, "OK", "Content-Type: text/html; charset=utf-8");
                        }
                        else if (path == "/fondo.jpg" && _fondo != null)
                        {
                            ee.Response = env.CreateWebResourceResponse(
                                new MemoryStream(_fondo), 200, "OK", "Content-Type: image/jpeg");
                        }
                        else if (path == "/__ref.js" && _ref != null)
                        {
                            ee.Response = env.CreateWebResourceResponse(
                                new MemoryStream(_ref), 200, "OK",
                                "Content-Type: application/javascript; charset=utf-8");
                        }
                        else
                        {
                            // Any other path under the host, including the jpg when _fondo is
                            // null, gets 404.
                            ee.Response = env.CreateWebResourceResponse(ToStream("not found"), 404, "Not Found",
                                "Content-Type: text/plain");
                        }
                    }
                };

                core.NewWindowRequested += delegate(object ss, CoreWebView2NewWindowRequestedEventArgs ee)
                {
                    // Every popup is cancelled inside the view; http and https targets open
                    // through the shell in the default browser, other schemes are dropped, and
                    // launch errors are ignored.
                    ee.Handled = true;
                    try
                    {
                        string u = ee.Uri;
                        if (!string.IsNullOrEmpty(u) &&
                            (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                             u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                        {
                            Process.Start(new ProcessStartInfo(u) { UseShellExecute = true });
                        }
                    }
                    catch { }
                };

                core.NavigationCompleted += async delegate(object ss, CoreWebView2NavigationCompletedEventArgs ee)
                {
                    _log.Add("T_NAV_COMPLETED_MS=" + MS());
                    // Only test mode runs the harness, and only on the first completed navigation.
                    if (test && !testStarted)
                    {
                        testStarted = true;
                        await RunInPageTest(core, form, outPath, shotPath);
                    }
                };

                // The host name is answered entirely by the filter above, so loading the page
                // needs no network access.
                core.Navigate("https://pelnotix.pill/index.html");
            }
            catch (Exception ex)
            {
                string m =
                    "No se pudo iniciar WebView2.\r\n\r\n" + ex.Message +
                    "\r\n\r\nSi este equipo no tiene el runtime Microsoft Edge WebView2, " +
                    "instalelo desde:\r\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703";
                if (test)
                {
                    if (outPath != null) File.WriteAllText(outPath, "FATAL runtime: " + ex.ToString(),
                        new UTF8Encoding(false));
                    // The handler runs inside the message loop with no path back to Main's return
                    // value, so the exit code 5 is set through Environment.Exit.
                    Environment.Exit(5);
                }
                else
                {
                    MessageBox.Show(m, "PELNOTIX - Pildora Autonoma - contenedor WebView2",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.Exit(5);
                }
            }
        };

        // The test window is moved far off screen and off the taskbar but still shown, because the
        // Shown event drives all WebView2 setup.
        if (test)
        {
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-5000, -5000);
            form.Show();
        }
        else
        {
            form.Show();
        }
        // Blocks until Application.Exit from the test or the user closes the window, then returns
        // 0; startup failures leave earlier through Environment.Exit(5).
        Application.Run(form);
        return 0;
    }

    /// <summary>
    /// Script injected before each document's own scripts. It creates window.__JLERR for error and
    /// console.error text and window.__JLTM for t0, dcl, load and ready timestamps. Each hook sits
    /// in its own try, so one failure does not stop the rest, and console.error still calls the
    /// original. The poll retries every 20 ms, without limit, until PELNOTIX_LOCAL.ready is truthy.
    /// </summary>
    static string ErrorTrap()
    {
        return "window.__JLERR=[];window.__JLTM={t0:(window.performance&&performance.now)?performance.now():0};(function(){" +
               "try{window.addEventListener('error',function(e){try{window.__JLERR.push('ERR:'+(e&&e.message));}catch(_){}});}catch(_){}" +
               "try{var _ce=console.error;console.error=function(){try{window.__JLERR.push('CE:'+Array.prototype.join.call(arguments,' '));}catch(_){}try{_ce&&_ce.apply(console,arguments);}catch(_){}};}catch(_){}" +
               "try{document.addEventListener('DOMContentLoaded',function(){window.__JLTM.dcl=(window.performance&&performance.now)?performance.now():0;});window.addEventListener('load',function(){window.__JLTM.load=(window.performance&&performance.now)?performance.now():0;});}catch(_){}" +
               "try{(function poll(){if(window.PELNOTIX_LOCAL&&window.PELNOTIX_LOCAL.ready){window.__JLTM.ready=(window.performance&&performance.now)?performance.now():0;}else{setTimeout(poll,20);}})();}catch(_){}" +
               "})();";
    }

    /// <summary>
    /// Test script that loads /__ref.js, which must define window.REF as an array of {q, mode,
    /// ids}, and compares PELNOTIX_LOCAL.query(q, mode).ids with each entry. It then types 'fondo
    /// rv' into #q, waits 1200 ms and checks the shown count, rendered rows and currentResults
    /// against the normal-mode entry for that query. Finally it calls search() directly and times
    /// it. The text result lands in window.__JLTEST__, and the guard at the top prevents a second
    /// run once that is set.
    /// </summary>
    static string Harness()
    {
        // idsEq is order-sensitive while setEq only checks membership with equal lengths, so ids
        // [1,2] against [2,1] fail idsEq but pass setEq; the per-query PASS count uses idsEq, the
        // UI checks use setEq.
        return "(function(){\n" +
            " if(window.__JLTEST__) return;\n" +
            " function finish(t){ window.__JLTEST__=String(t); }\n" +
            " function idsEq(a,b){ if(a.length!==b.length) return false; for(var i=0;i<a.length;i++){ if(String(a[i])!==String(b[i])) return false; } return true; }\n" +
            " function setEq(a,b){ if(!a||!b||a.length!==b.length) return false; var s={}; for(var i=0;i<b.length;i++) s[String(b[i])]=1; for(var j=0;j<a.length;j++){ if(!s[String(a[j])]) return false; } return true; }\n" +
            " function run(){\n" +
            "   try{\n" +
            "     if(!(window.PELNOTIX_LOCAL&&window.PELNOTIX_LOCAL.ready)){ finish('FATAL no-local'); return; }\n" +
            "     if(!window.REF){ finish('FATAL no-ref'); return; }\n" +
            "     var pass=0,mism=[],first=[];\n" +
            "     for(var i=0;i<window.REF.length;i++){\n" +
            "       var ref=window.REF[i];\n" +
            "       var res=window.PELNOTIX_LOCAL.query(ref.q,ref.mode);\n" +
            "       var ok=idsEq(res.ids,ref.ids);\n" +
            "       if(ok) pass++; else mism.push(ref.mode+' '+ref.q+' mine='+res.ids.length+' ref='+ref.ids.length);\n" +
            "       if(i<5) first.push((ok?'PASS':'FAIL')+' '+ref.mode+' '+res.ids.length+'/'+ref.ids.length+' | '+ref.q);\n" +
            "     }\n" +
            "     var rq=null; for(var z=0;z<window.REF.length;z++){ if(window.REF[z].q==='fondo rv'&&window.REF[z].mode==='normal'){ rq=window.REF[z]; break; } }\n" +
            "     var errs=[]; try{ errs=window.__JLERR||[]; }catch(e){}\n" +
            "     var stType='?'; try{ stType=String(window.eval('typeof searchTimer')); }catch(e){ stType='ERR'; }\n" +
            "     var initStats=-1; try{ var se0=document.querySelector('.stats-count'); if(se0) initStats=parseInt(String(se0.textContent).replace(/[^0-9]/g,''),10); }catch(e){}\n" +
            "     var dispErr='';\n" +
            "     var q=document.getElementById('q');\n" +
            "     if(q){ q.value='fondo rv'; try{ q.dispatchEvent(new Event('input',{bubbles:true})); }catch(e2){ try{ q.dispatchEvent(new Event('input')); }catch(e3){ dispErr=String(e3&&e3.message||e3); } } }\n" +
            "     setTimeout(function(){\n" +
            "       var uiErr='', uiStats=-1, uiRows=0, uiSetEq=false, uiRowIds=[], uiCurIds=[], pageSize=-1, rowsEqPage=false;\n" +
            "       try{\n" +
            "         var statsEl=document.querySelector('.stats-count');\n" +
            "         if(statsEl) uiStats=parseInt(String(statsEl.textContent).replace(/[^0-9]/g,''),10);\n" +
            "         try{ pageSize=window.eval('_scrollPageSize'); }catch(e){}\n" +
            "         var els=document.querySelectorAll('#list [data-id]');\n" +
            "         uiRows=els.length;\n" +
            "         for(var i=0;i<uiRows;i++){ uiRowIds.push(els[i].getAttribute('data-id')); }\n" +
            "         var cic=window.eval('currentResults');\n" +
            "         if(cic&&typeof cic.length==='number'){ for(var kk=0;kk<cic.length;kk++){ try{ uiCurIds.push(String(cic[kk].id)); }catch(e){} } }\n" +
            "         if(rq) uiSetEq=setEq(uiCurIds,rq.ids);\n" +
            "         rowsEqPage=(uiRows>0 && uiRows===Math.min(pageSize,uiCurIds.length));\n" +
            "         if(rowsEqPage){ for(var c2=0;c2<uiRows;c2++){ if(String(uiRowIds[c2])!==String(uiCurIds[c2])){ rowsEqPage=false; break; } } }\n" +
            "       }catch(e){ uiErr=String(e&&e.message||e); }\n" +
            "       var directSet=false, directLen=-1, directErr='', tS0=0, tS1=0;\n" +
            "       try{\n" +
            "         if(window.performance&&performance.now) tS0=performance.now();\n" +
            "         if(typeof window.search==='function'){ try{ window.search(); }catch(e1){ directErr=String(e1&&e1.message||e1); } }\n" +
            "         if(window.performance&&performance.now) tS1=performance.now();\n" +
            "         var cd=window.eval('currentResults');\n" +
            "         if(cd&&typeof cd.length==='number'){ directLen=cd.length; var g=[]; for(var k3=0;k3<cd.length;k3++){ g.push(String(cd[k3].id)); } if(rq) directSet=setEq(g,rq.ids); }\n" +
            "       }catch(e){ directErr=String(e&&e.message||e); }\n" +
            "       var uiTriggered=!!(rq && uiStats===rq.ids.length);\n" +
            "       var uiAccept=!!(rq && uiSetEq && uiStats===rq.ids.length && uiRows>0 && rowsEqPage);\n" +
            "       finish('LOCAL_READY='+window.PELNOTIX_LOCAL.ready+'\\nLOCAL_SIG='+window.PELNOTIX_LOCAL.sig\n" +
            "         +'\\nPASS='+pass+'/'+window.REF.length+'\\nMISMATCHES='+mism.length\n" +
            "         +'\\nUI_PATH_independent=true'\n" +
            "         +'\\nUI_searchTimer_typeof='+stType\n" +
            "         +'\\nUI_initStats_before='+initStats\n" +
            "         +'\\nUI_dispatchErr='+dispErr\n" +
            "         +'\\nUI_DISPLAYED_Resultados='+uiStats+'\\nUI_EXPECTED='+(rq?rq.ids.length:-1)\n" +
            "         +'\\nUI_ROWS_RENDERED='+uiRows+'\\nUI_PAGE_SIZE='+pageSize\n" +
            "         +'\\nUI_CUR_SET_EQ_REF='+uiSetEq+'\\nUI_ROWS_MATCH_FIRST_PAGE='+rowsEqPage\n" +
            "         +'\\nUI_TRIGGERED_BY_INPUT='+uiTriggered+'\\nUI_ACCEPT='+uiAccept+'\\nUI_err='+uiErr\n" +
            "         +'\\nDIRECT_search_setEqual='+directSet+'\\nDIRECT_curLen='+directLen+'\\nDIRECT_err='+directErr+'\\nDIRECT_search_latency_ms='+(tS1-tS0)\n" +
            "         +'\\nJS_ERRORS='+errs.length+'\\nJS_ERROR_LIST='+errs.slice(0,20).join(' || ')\n" +
            "         +'\\nFIRST5='+first.join(' ; ')+'\\nMISMATCH_LIST='+mism.join(' ; '));\n" +
            "     }, 1200);\n" +
            "   }catch(e){ finish('FATAL '+e.message); }\n" +
            " }\n" +
            " var sc=document.createElement('script');\n" +
            " sc.src='https://pelnotix.pill/__ref.js';\n" +
            " sc.onload=function(){ setTimeout(run,30); };\n" +
            " sc.onerror=function(){ finish('FATAL ref-load'); };\n" +
            " (document.head||document.documentElement).appendChild(sc);\n" +
            "})();\n";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static async Task RunInPageTest(CoreWebView2 core, Form form, string outPath, string shotPath)
    {
        StringBuilder sb = new StringBuilder();
        try
        {
            string gotReady = "NO";
            // 1200 polls of 100 ms give about two minutes plus script round-trips; 'R|sig' means
            // ready, 'E|error' means the engine failed, 'W' means it is not defined yet. On
            // timeout gotReady stays "NO" and the test continues anyway.
            for (int si = 0; si < 1200; si++)
            {
                string v = Unq(await core.ExecuteScriptAsync(
                    "(window.PELNOTIX_LOCAL&&window.PELNOTIX_LOCAL.ready)?('R|'+window.PELNOTIX_LOCAL.sig):(window.PELNOTIX_LOCAL?('E|'+window.PELNOTIX_LOCAL.error):'W')"));
                if (v.StartsWith("R|") || v.StartsWith("E|"))
                {
                    gotReady = v;
                    break;
                }
                await Task.Delay(100);
            }
            _log.Add("T_MOTOR_READY_MS=" + MS() + " READY=" + gotReady);

            string pageTiming = "";
            string resText = "";
            try
            {
                // Unq unwraps the JSON string returned by the call, leaving raw JSON text such as
                // {"t0":12.3,"load":80.1}.
                pageTiming = Unq(await core.ExecuteScriptAsync("JSON.stringify(window.__JLTM||{})"));
            }
            catch { }
            string titleText = Unq(await core.ExecuteScriptAsync("document.title"));
            string hasSearch = Unq(await core.ExecuteScriptAsync("String(!!document.getElementById('q'))"));
            string hasList = Unq(await core.ExecuteScriptAsync("String(!!document.getElementById('list'))"));

            if (shotPath != null)
            {
                try
                {
                    using (var fs = File.Create(shotPath))
                    {
                        // Screenshot failures are only logged, so the report is still produced.
                        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                    }
                }
                catch (Exception ex)
                {
                    _log.Add("SHOT_ERR " + ex.Message);
                }
            }

            // The harness result arrives later through a script tag load and a timer, so it is
            // read by polling window.__JLTEST__ instead of from this call.
            await core.ExecuteScriptAsync(Harness());

            // Same two-minute budget; on timeout resText stays empty and the RESULT block is
            // blank.
            for (int tries = 0; tries < 1200; tries++)
            {
                string r = Unq(await core.ExecuteScriptAsync("window.__JLTEST__||''"));
                if (r.Length > 0)
                {
                    resText = r;
                    break;
                }
                await Task.Delay(100);
            }
            _log.Add("T_HARNESS_DONE_MS=" + MS());

            sb.AppendLine("PILL_SHA256=" + Sha256(_pill));
            sb.AppendLine("ACCEPTED_SHA256=" + ACCEPTED_SHA);
            // Prints true or false in lowercase.
            sb.AppendLine("IDENTITY_MATCH=" + (Sha256(_pill) == ACCEPTED_SHA).ToString().ToLowerInvariant());
            sb.AppendLine("ENGINE=HTML-JavaScript (window.PELNOTIX_LOCAL.query)");
            sb.AppendLine("CSHARP_ENGINE=none");
            sb.AppendLine("SERVED_MAIN_BYTES=" + _pill.Length);
            sb.AppendLine("FONDO_SERVED=" + (_fondo != null));
            sb.AppendLine("REF_QUERIES_SOURCE=" + (_refPath != null ? _refPath : "none"));
            sb.AppendLine("WAIT_LOCAL=" + gotReady);
            sb.AppendLine("PAGE_TIMING_MS=" + pageTiming);
            sb.AppendLine("DOC_TITLE=" + titleText);
            sb.AppendLine("HAS_SEARCH_BOX=" + hasSearch);
            sb.AppendLine("HAS_LIST=" + hasList);
            sb.AppendLine("REQ_8793=" + _req8793);
            sb.AppendLine("RESULT_BEGIN");
            sb.AppendLine(resText);
            sb.AppendLine("RESULT_END");
            sb.AppendLine("REQUEST_LOG:");
            // The log holds every intercepted request and timing mark recorded so far.
            foreach (string l in _log) sb.AppendLine("  " + l);
        }
        catch (Exception ex)
        {
            sb.AppendLine("FATAL " + ex.ToString());
        }

        if (outPath != null)
        {
            // GetFullPath resolves a relative out path against the current directory before its
            // folder is created; with no out path the report is discarded.
            string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
            if (dir.Length > 0 && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
        }
        // BeginInvoke queues the exit on the form's UI thread, ending the message loop so
        // Application.Run in RunHost returns and the process exits with 0.
        form.BeginInvoke((Action)delegate { Application.Exit(); });
    }
}
