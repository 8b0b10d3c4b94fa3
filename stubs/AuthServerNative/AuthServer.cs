// Stand-in for the native sign-in (auth) server, a sign-in service that is not rebuilt here. This
// plain loopback server lets the add-in's code run: it listens on a free port of localhost and
// raises its three callbacks through the function pointers it is handed, with the std structs.
// A second listener stands in for the product's online web page, where a sign-in leads: it shows
// the query it was opened with, posts actions to the add-in and lists the calls the add-in makes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace AuthServerNative
{
    public class AuthServer : IDisposable
    {
        private readonly string _clientId;
        private string _lang = "en";
        private Dictionary<string, string> _strings = new Dictionary<string, string>();
        private unsafe delegate*<std.auth_server_OAuth_redirect_callback_params*, void*, void> _onSignIn;
        private unsafe delegate*<std.SignedInCallback*, void*, void> _onSignedIn;
        private unsafe delegate*<std.HttpReqCallBackParams*, void*, void> _onHttpRequest;
        private unsafe void* _context;
        private HttpListener _listener;
        private string _baseUrl = string.Empty;
        private HttpListener _pageListener;
        private string _pageUrl = string.Empty;
        private string _pendingState;
        private string _token;
        private long _lastRequestId;
        private readonly ConcurrentDictionary<ulong, TaskCompletionSource<string>> _requests = new ConcurrentDictionary<ulong, TaskCompletionSource<string>>();

        public AuthServer(string clientId)
        {
            _clientId = clientId;
        }

        public void SetLocale(string lang, string jsonStrings)
        {
            _lang = lang;
            _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonStrings);
        }

        public unsafe void SetCallbacks(
            delegate*<std.auth_server_OAuth_redirect_callback_params*, void*, void> onSignIn,
            delegate*<std.SignedInCallback*, void*, void> onSignedIn,
            delegate*<std.HttpReqCallBackParams*, void*, void> onHttpRequest,
            void* context)
        {
            _onSignIn = onSignIn;
            _onSignedIn = onSignedIn;
            _onHttpRequest = onHttpRequest;
            _context = context;
        }

        public void Start()
        {
            if (_pageListener == null)
            {
                // The online page stays up while the sign-in server stops and starts again.
                _pageUrl = $"http://localhost:{FreePort()}/";
                _pageListener = new HttpListener();
                _pageListener.Prefixes.Add(_pageUrl);
                _pageListener.Start();
                _ = Listen(_pageListener, HandlePage);
            }

            if (_listener != null)
                return;

            _baseUrl = $"http://localhost:{FreePort()}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            _ = Listen(_listener, Handle);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
            foreach (var id in _requests.Keys)
            {
                CancelRequest(id);
            }
        }

        public void RevokeToken()
        {
            _token = null;
        }

        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        /// <summary>
        /// The page a sign-in leads to, with client_id in its query.
        /// </summary>
        public string GetLoginUrl()
        {
            return $"{_pageUrl}?client_id={Uri.EscapeDataString(_clientId)}";
        }

        public void ReceiveHttpRequest(ulong id, string json)
        {
            if (_requests.TryRemove(id, out var pending))
                pending.TrySetResult(json);
        }

        public void CancelRequest(ulong id)
        {
            if (_requests.TryRemove(id, out var pending))
                pending.TrySetResult(null);
        }

        public void Dispose()
        {
            Stop();
            _pageListener?.Close();
            _pageListener = null;
        }

        private async Task Listen(HttpListener listener, Func<HttpListenerContext, Task> handle)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                switch (request.Url.AbsolutePath)
                {
                    case "/signin":
                        // The link leads back here, where following it completes the sign-in.
                        _pendingState = Guid.NewGuid().ToString("N");
                        RaiseSignIn($"{_baseUrl}callback?state={_pendingState}");
                        await Answer(response, 200, "text/plain", "Continue in your browser.");
                        break;
                    case "/callback":
                        bool signedIn = _pendingState != null && request.QueryString["state"] == _pendingState;
                        _pendingState = null;
                        _token = signedIn ? Guid.NewGuid().ToString("N") : null;
                        RaiseSignedIn(signedIn ? string.Empty : "The sign-in link is not valid.", signedIn);
                        await Answer(response, signedIn ? 200 : 400, "text/html", signedIn ? Page(Text("signin_complete_title"), Text("signin_complete_body")) : "The sign-in link is not valid.");
                        break;
                    case "/request":
                        ulong id = (ulong)Interlocked.Increment(ref _lastRequestId);
                        var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        _requests[id] = pending;
                        string body;
                        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                        {
                            body = await reader.ReadToEndAsync();
                        }
                        RaiseHttpRequest(request, body, id);
                        string json = await pending.Task;
                        if (json == null)
                            await Answer(response, 502, "text/plain", "cancelled");
                        else
                            await Answer(response, 200, "application/json", json);
                        break;
                    default:
                        await Answer(response, 200, "text/html", _token == null
                            ? Page(_clientId, "<a href=\"signin\">Sign in</a>")
                            : Page(_clientId, "Signed in."));
                        break;
                }
            }
            catch (Exception e)
            {
                await Answer(response, 500, "text/plain", e.Message);
            }
        }

        private async Task HandlePage(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string rows = string.Concat(query.AllKeys.Select(key =>
                $"<tr><td>{WebUtility.HtmlEncode(key)}</td><td>{WebUtility.HtmlEncode(query[key])}</td></tr>"));
            string options = string.Concat(Actions.Select(action => $"<option>{action}</option>"));
            string functions = string.Join(", ", Functions.Select(name => $"'{name}'"));
            await Answer(context.Response, 200, "text/html", $$"""
                <html lang="{{_lang}}"><head><title>{{_clientId}}</title></head><body>
                <h1>{{_clientId}}</h1>
                <h2>Opened with</h2><table>{{rows}}</table>
                <h2>Send to the add-in</h2>
                <select id="action">{{options}}</select>
                <p><textarea id="payload" rows="8" cols="80">[]</textarea></p>
                <button onclick="send()">Send</button> <span id="error"></span>
                <h2>Calls from the add-in</h2><ol id="calls"></ol>
                <script>
                function send() {
                    const error = document.getElementById('error');
                    error.textContent = '';
                    try {
                        const payload = JSON.parse(document.getElementById('payload').value);
                        if (!Array.isArray(payload)) throw new Error('The payload must be a JSON array.');
                        window.chrome.webview.postMessage({ action: document.getElementById('action').value, payload: payload });
                    } catch (e) {
                        error.textContent = e.message;
                    }
                }
                for (const name of [{{functions}}]) {
                    window[name] = function (...args) {
                        const item = document.createElement('li');
                        item.textContent = name + '(' + args.map(arg => JSON.stringify(arg)).join(', ') + ')';
                        document.getElementById('calls').appendChild(item);
                    };
                }
                </script>
                </body></html>
                """);
        }

        // The actions the add-in reads from a web message, and the page functions it calls.
        private static readonly string[] Actions =
        {
            "onSignout", "onSessionExpired", "onCesiumInitialized", "importFromHistory", "getTargetTerrainSurfaceAndImport",
            "geojson_ready", "onImageryImportStarted", "onImageTileReceived", "onImageryImportComplete", "onImageryImportError",
            "onShowPreview", "onHidePreview", "onTransactionProcessing", "onTransactionConfirmed", "onTransactionCompleted",
            "onTransactionCancelled", "onLinkClicked", "pickSurfaceTool", "onTargetSurfaceRemoved", "onClientNotCompatible",
            "onPluginUpdateRequired", "onInstallPluginUpdate", "onIgnorePluginUpdate",
        };

        private static readonly string[] Functions =
        {
            "deliverableFailed", "downloadDeliverableBytes", "downloadDeliverablePercent", "errorStartImportFromPlugin",
            "loadTargetSurface", "pluginCancelTxn", "pluginConfirmTxn", "pluginImportComplete", "pluginStartProcessing",
            "removeTargetSurface", "setTerrainMerge", "startImportFromPlugin",
        };

        private string Text(string key)
        {
            return _strings.TryGetValue(key, out string text) ? WebUtility.HtmlEncode(text) : string.Empty;
        }

        private string Page(string title, string body)
        {
            return $"<html lang=\"{_lang}\"><head><title>{title}</title></head><body><h1>{title}</h1><p>{body}</p></body></html>";
        }

        private static async Task Answer(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }

        private unsafe void RaiseSignIn(string redirectLink)
        {
            var strings = new List<IntPtr>();
            try
            {
                var nativeParams = new std.auth_server_OAuth_redirect_callback_params
                {
                    error_message = Native(string.Empty, strings),
                    redirect_link = Native(redirectLink, strings),
                };
                _onSignIn(&nativeParams, _context);
            }
            finally
            {
                strings.ForEach(Marshal.FreeCoTaskMem);
            }
        }

        private unsafe void RaiseSignedIn(string errorMessage, bool wasSuccessful)
        {
            var strings = new List<IntPtr>();
            try
            {
                var nativeParams = new std.SignedInCallback
                {
                    error_message = Native(errorMessage, strings),
                    wasSuccessful = wasSuccessful,
                };
                _onSignedIn(&nativeParams, _context);
            }
            finally
            {
                strings.ForEach(Marshal.FreeCoTaskMem);
            }
        }

        /// <summary>
        /// The relayed URL comes in the query's "url"; the posted body and headers are handed on,
        /// the body also as JSON data when the content type is JSON.
        /// </summary>
        private unsafe void RaiseHttpRequest(HttpListenerRequest request, string body, ulong id)
        {
            var strings = new List<IntPtr>();
            try
            {
                string[] keys = request.Headers.AllKeys;
                std.basic_string* headerKeys = stackalloc std.basic_string[keys.Length];
                std.basic_string* headerVals = stackalloc std.basic_string[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    headerKeys[i] = Native(keys[i], strings);
                    headerVals[i] = Native(request.Headers[keys[i]], strings);
                }

                bool isJson = request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true;
                var nativeParams = new std.HttpReqCallBackParams
                {
                    error_message = Native(string.Empty, strings),
                    url = Native(request.QueryString["url"] ?? string.Empty, strings),
                    requestType = Native(request.HttpMethod, strings),
                    headerKeys = headerKeys,
                    headerVals = headerVals,
                    numHeaders = keys.Length,
                    body = Native(body, strings),
                    jsonData = Native(isJson ? body : string.Empty, strings),
                    hasJsonData = isJson,
                    id = id,
                };
                _onHttpRequest(&nativeParams, _context);
            }
            finally
            {
                strings.ForEach(Marshal.FreeCoTaskMem);
            }
        }

        private unsafe static std.basic_string Native(string text, List<IntPtr> strings)
        {
            IntPtr data = Marshal.StringToCoTaskMemUTF8(text);
            strings.Add(data);
            return new std.basic_string { data = (byte*)data };
        }
    }
}
