/*
 * Hosts the WebView2 panel inside a Revit window and runs a local sign-in server whose callbacks
 * reach Revit by queuing work on a dispatch handler and raising an external event. That handler's
 * OnExecute switch opens the system browser, loads the signed-in page, or relays page HTTP
 * requests with the browser's cookies and user agent, then answers the server. Messages posted by
 * the page become queued actions on a second external event. Downloads reuse the page's cookies as
 * well. Closing the window disposes the server, the browser and both external events.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WelraDex.Properties;

namespace WelraDex
{
    /// <summary>
    /// Interaction logic for MainUI.xaml
    /// </summary>
    public partial class MainUI : UserControl
    {
        /// <summary>
        /// Handed to the auth server wrapper when it is constructed.
        /// </summary>
        private const string CLIENT_ID = "YOUR_CLIENT_ID";

        /// <summary>
        /// Read once per sign-in while the signed-in URL is built, and reset there, so one request
        /// asks for one update check.
        /// </summary>
        public static volatile bool ForceUpdateCheck;
        private ExternalEvent _externalEvent;
        private MainDialogEventHandler _eventHandler;
        public MainDialogEventHandler Handler => _eventHandler;

        private DM.AuthServerWrapper authServer;
        private ExternalEvent authExternalEvent;

        /// <summary>
        /// Set when a surface-pick action is queued; while it is true, further pick requests from
        /// the page are dropped.
        /// </summary>
        public bool topoPicking = false;

        public MainUI(Window win)
        {

            var dispatchHandler = new DispatchEventHandler();
            // Runs with the Url, RequestID, ContentType and Body the latest queued closure set on
            // the shared handler, so each callback below must enqueue its closure before it raises
            // the event.
            dispatchHandler.OnExecute += async (string url, DispatchSource dispatchSource) =>
            {
                switch (dispatchSource)
                {
                    case DispatchSource.SignIn:
                        App.OpenBrowser(url);
                        break;
                    case DispatchSource.SignedIn:
                        Browser.CoreWebView2.Navigate(url);
                        authServer.Stop();
                        break;
                    case DispatchSource.HttpRequest:
                        var request_id = dispatchHandler.RequestID;
                        var contentType = dispatchHandler.ContentType;
                        var body = dispatchHandler.Body;
                        // All four values are required; if only the request id is present, the
                        // request is cancelled so the server is not left waiting.
                        if (!string.IsNullOrEmpty(request_id) && !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(contentType) && !string.IsNullOrEmpty(body))
                        {
                            try
                            {
                                // The client carries the page's cookies and user agent, so the
                                // POST goes out in the same session as the browser.
                                using var client = await GetHTTPClient(url);

                                using var content = new StringContent(body, Encoding.UTF8, contentType);

                                using var response = await client.PostAsync(url, content);

                                var responseString = await response.Content.ReadAsStringAsync();
                                // The reply body is parsed as JSON before it is wrapped; a
                                // non-JSON reply throws, lands in the catch below and cancels the
                                // request.
                                var result = new 
                                { 
                                    status = (int)response.StatusCode,
                                    body = JsonConvert.DeserializeObject(responseString) 
                                };
                                authServer.ReceiveHttpRequest(request_id, JsonConvert.SerializeObject(result));
                            }
                            catch(Exception e)
                            {
                                Logger.Log(e, Logger.Type.DEBUG);
                                // Cancelling on any failure means the server gets either a
                                // response or a cancel for every complete request.
                                authServer.CancelRequest(request_id);
                            }                           
                        }
                        else if (!string.IsNullOrEmpty(request_id))
                        {
                            authServer.CancelRequest(request_id);
                        }

                        break;
                }
            };

            authExternalEvent = ExternalEvent.Create(dispatchHandler);

            authServer = new DM.AuthServerWrapper(CLIENT_ID);
            var strings = new Dictionary<string, string>
            {
                { "signin_complete_title", "Sign in with your Browser" },
                { "signin_complete_body", "Signed in! You can close this tab and continue using WelraDex in your application." },
            };
            string jsonStrings = JsonConvert.SerializeObject(strings);
            authServer.SetLocale("en", jsonStrings);
            // The server's sign-in step sends a URL; it opens in the system browser and not in the
            // embedded view.
            authServer.SetOnSignInCallback(delegate (Dictionary<string, string> args)
            {
                if (args.TryGetValue("url", out string urlString))
                {
                    dispatchHandler.Pending.Enqueue(() =>
                    {
                        dispatchHandler.Url = urlString;
                        dispatchHandler.Source = DispatchSource.SignIn;
                    });
                    authExternalEvent.Raise();
                }
            });

            authServer.SetOnSignedInCallback(delegate (Dictionary<string, string> args)
            {
                // Builds the query appended to login_url: each piece starts with "&". A geolocated
                // document adds its longitude and latitude in degrees with a fixed height of 1000
                // and forces viewport to false; a stored ignore-version value adds e.g.
                // "&ignoreVersion=4.1.0"; the forced-check flag adds "&forceUpdateCheck=1".
                if (args.TryGetValue("login_url", out string loginUrlString))
                {
                    var viewport = WelraDex.Properties.WelraDexSettings.Default.ViewportOpened;
                    var query = "";
                    Document doc = App.UIApplication.ActiveUIDocument.Document;
                    if (LocationConverter.IsGeolocated(doc))
                    {
                        var latitude = doc.SiteLocation.Latitude.ToDegrees();
                        var longitude = doc.SiteLocation.Longitude.ToDegrees();
                        var height = 1000;
                        query += $"&lng={longitude}&lat={latitude}&height={height}&isGeoreferenced=true";
                        viewport = false;
                    }
                    if (!string.IsNullOrEmpty(WelraDex.Properties.WelraDexSettings.Default.IgnorePluginUpdate))
                    {
                        query += "&ignoreVersion=" + WelraDex.Properties.WelraDexSettings.Default.IgnorePluginUpdate;
                    }
                    if (MainUI.ForceUpdateCheck)
                    {
                        query += "&forceUpdateCheck=1";
                    }
                    MainUI.ForceUpdateCheck = false;
                    // viewport.ToString() gives "True" or "False", so it is lowercased to "true"
                    // or "false".
                    var signedInUrl = GF.AppendVersionsToUrl(loginUrlString + query + $"&viewport={viewport.ToString().ToLowerInvariant()}");
                    dispatchHandler.Pending.Enqueue(() =>
                    {
                        dispatchHandler.Url = signedInUrl;
                        dispatchHandler.Source = DispatchSource.SignedIn;
                    });
                    authExternalEvent.Raise();
                }
            });

            // Copies the request fields into the handler, where OnExecute checks for missing
            // values; TryGetValue leaves any absent key as null.
            authServer.SetHttpCallback(async delegate (Dictionary<string, string> args)
            {
                args.TryGetValue("request_id", out string requestID);
                args.TryGetValue("url", out string url);
                args.TryGetValue("content_type", out string contentType);
                args.TryGetValue("body", out string body);
                dispatchHandler.Pending.Enqueue(() =>
                {
                    dispatchHandler.Url = url;
                    dispatchHandler.RequestID = requestID;
                    dispatchHandler.ContentType = contentType;
                    dispatchHandler.Body = body;
                    dispatchHandler.Source = DispatchSource.HttpRequest;
                });
                authExternalEvent.Raise();
            });

            // Started after every callback is registered, so no event arrives without a handler.
            authServer.Start();

            _eventHandler = new MainDialogEventHandler();
            _externalEvent = ExternalEvent.Create(_eventHandler);

            // InitializeAsync uses the Browser control, so the XAML components must exist first.
            InitializeComponent();
            InitializeAsync();

            win.Closed += Win_Closed;
        }

        /// <summary>
        /// Revokes the stored token before restarting the server and going back to its start page;
        /// SessionExpired does the same without revoking.
        /// </summary>
        public void SignOut()
        {
            authServer.RevokeToken();
            authServer.Start();
            Browser.CoreWebView2.Navigate(authServer.GetBaseUrl());
        }

        public void SessionExpired()
        {
            authServer.Start();
            Browser.CoreWebView2.Navigate(authServer.GetBaseUrl());
        }

        /// <summary>
        /// Copies the browser's cookies for this URL into a new container and reuses the browser's
        /// user agent, which InitializationCompleted extends with "/Revit". The caller disposes the
        /// client, and with it the handler.
        /// </summary>
        private async Task<HttpClient> GetHTTPClient(string url)
        {
            var cookies = await Browser.CoreWebView2.CookieManager.GetCookiesAsync(url);
            var cookieContainer = new CookieContainer();
            var handler = new HttpClientHandler { CookieContainer = cookieContainer };

            foreach (var c in cookies)
            {
                cookieContainer.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain));
            }

            var client = new HttpClient(handler);
            client.DefaultRequestHeaders.UserAgent.Clear();
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Browser.CoreWebView2.Settings.UserAgent);

            return client;
        }

        /// <summary>
        /// Throws DownloadException on a non-success status, carrying the reason phrase and body.
        /// When Content-Length is present, the buffer is sized from it up front.
        /// </summary>
        public async Task<DeliverableObject> DownloadToMemoryAsync(string url, IProgress<ProgressData> progress)
        {
            using var client = await GetHTTPClient(url);

            using var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                throw new DownloadException(response.StatusCode, response.ReasonPhrase, responseString);
                }

                long? totalBytes = response.Content.Headers.ContentLength;
                using var contentStream = await response.Content.ReadAsStreamAsync();

                using var memoryStream = totalBytes.HasValue
                    ? new MemoryStream((int)totalBytes.Value)
                    : new MemoryStream();

                byte[] buffer = new byte[8192];
                long bytesDownloaded = 0;
                int bytesRead;

                // Reports progress after every chunk of up to 8192 bytes; with Content-Length
                // 20000 and full reads, reports carry 8192, 16384 and 20000 out of 20000, and
                // TotalBytes is -1 when the length is unknown.
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    memoryStream.Write(buffer, 0, bytesRead);
                    bytesDownloaded += bytesRead;

                    var progressData = new ProgressData()
                    {
                        BytesDownloaded = bytesDownloaded
                    };

                    if (totalBytes.HasValue)
                    {
                        progressData.TotalBytes = totalBytes.Value;
                    }
                    else
                    {
                        progressData.TotalBytes = -1;
                    }
                    progress.Report(progressData);
                }

                return new DeliverableObject(memoryStream.ToArray());
            }
        /// <summary>
        /// A blocking variant: it copies cookies the same way but leaves the user agent unset, and
        /// GetByteArrayAsync throws on a non-success status, not DownloadException.
        /// </summary>
        public DeliverableObject DownloadToMemory(string url)
        {
            // The cookie manager completes on this (UI) thread, so the wait keeps its messages
            // pumping rather than blocking it.
            var cookiesTask = Browser.CoreWebView2.CookieManager.GetCookiesAsync(url);
            var frame = new System.Windows.Threading.DispatcherFrame();
            cookiesTask.ContinueWith(_ => frame.Continue = false);
            // Runs a nested message loop until the continuation clears Continue, which happens
            // once the cookie task finishes.
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            var cookies = cookiesTask.GetAwaiter().GetResult();
            var cookieContainer = new CookieContainer();
            var handler = new HttpClientHandler { CookieContainer = cookieContainer };

            foreach (var c in cookies)
            {
                cookieContainer.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain));
            }
            
            using (var client = new HttpClient(handler))
            {
                var bytes = client.GetByteArrayAsync(url).GetAwaiter().GetResult();
                return new DeliverableObject(bytes);
            }
        }
    
        /// <summary>
        /// Async void, so every failure is caught here, logged and shown, and none reaches the
        /// constructor.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                Document doc = App.UIApplication.ActiveUIDocument.Document;
                // Gives WebView2 its own user-data folder under local application data, so its
                // cookies and storage persist between sessions.
                string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitAddin.WebView2.WelraDex");
                if (!Directory.Exists(dataDirectory))
                {
                    Directory.CreateDirectory(dataDirectory);
                }
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: dataDirectory);
                // CoreWebView2 is null until this completes, so the host object and navigation
                // must follow it.
                await Browser.EnsureCoreWebView2Async(environment);

                var scriptHelper = new MainScriptingHelper(this, doc, MainDialog.Window, App.UIApplication);
                // Exposes the scripting helper to page script under the name "mainJsApi".
                Browser.CoreWebView2.AddHostObjectToScript("mainJsApi", scriptHelper);
                Browser.CoreWebView2.Navigate(authServer.GetBaseUrl());
            }
            catch (Exception e)
            {
                Logger.Log(e, Logger.Type.ERROR);
                MessageBox.Show(e.Message, "Error", MessageBoxButton.OK);
            }
        }

        private async void Browser_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                var userAgent = Browser.CoreWebView2.Settings.UserAgent;
                // The suffix is appended to whatever the default user agent is, and GetHTTPClient
                // copies the result.
                Browser.CoreWebView2.Settings.UserAgent = userAgent + "/Revit";
                Browser.CoreWebView2.WebMessageReceived += Browser_WebMessageReceived;
            }
        }

        private async void Browser_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // WebMessageAsJson gives the posted value as JSON text; a message that does not fit
            // WebMessage raises a JsonException and is shown to the user.
            var webMessageReceived = e.WebMessageAsJson;
            try
            {
                var message = JsonConvert.DeserializeObject<WebMessage>(webMessageReceived);
                if (message != null)
                {
                    ProcessWebAction(message);
                }
            }
            catch (JsonException exc)
            {
                MessageBox.Show("Json error: " + exc.Message);
            }
        }
        /// <summary>
        /// Action names that do not parse to MainAPIAction are dropped; Enum.TryParse is
        /// case-sensitive here and also accepts numeric strings.
        /// </summary>
        private void ProcessWebAction(WebMessage message)
        {
            if (!Enum.TryParse(message.Action, out MainAPIAction action))
            {
                return;
            }

            // This method only sets topoPicking and never clears it.
            if(action == MainAPIAction.pickSurfaceTool && topoPicking)
            {
                return;
            }
            else if(action == MainAPIAction.pickSurfaceTool)
            {
                topoPicking = true;
            }
            var actionData = new ActionData(action, message);
            // Queued first and raised after, so the Revit-side handler finds the action when the
            // external event runs.
            _eventHandler.ActionsToPerform.Enqueue(actionData);
            _externalEvent.Raise();
        }

        private void Win_Closed(object sender, EventArgs e)
        {
            // The auth objects are disposed first, then the browser, then the action event; the
            // event fields are nulled after disposal.
            authServer.Dispose();
            authExternalEvent.Dispose();
            authExternalEvent = null;
            Browser.Dispose();
            _externalEvent.Dispose();
            _externalEvent = null;
        }
    }
}
