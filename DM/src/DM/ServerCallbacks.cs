/*
 * Bridges a native auth server to managed callers. Native code calls the static trampolines with a
 * context pointer, and each trampoline turns that pointer back into its AuthServerWrapper. The
 * wrapper copies the native parameters into an EventArgs object and raises a static event on
 * DomainModelingBackend, with itself as sender. Those events are static and shared by every
 * wrapper, so each wrapper's handler acts only when the sender is itself. It then flattens the
 * arguments into a string dictionary for the Action the caller registered, and an event that
 * arrives before that Action is set is dropped.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The events are process-wide, so every subscriber sees events from every wrapper and must filter
/// by sender. Raising with no subscribers does nothing because of the null-conditional invoke.
/// </summary>
public class DomainModelingBackend
{
    public static event OAuthRedirectCallbackEventHandler? OAuthRedirectCallback;
    public static event SignedInCallbackEventHandler? SignedInCallback;
    public static event HttpRequestCallbackEventHandler? HttpRequestCallback;

    internal static void RaiseOAuthRedirectCallback(Object sender, OAuthRedirectCallbackEventArgs arg)
    {
        OAuthRedirectCallback?.Invoke(sender, arg);
    }

    internal static void RaiseSignedInCallback(Object sender, SignedInCallbackEventArgs arg)
    {
        SignedInCallback?.Invoke(sender, arg);
    }

    internal static void RaiseHttpRequestCallback(Object sender, HttpRequestCallbackEventArgs arg)
    {
        HttpRequestCallback?.Invoke(sender, arg);
    }
}

public class OAuthRedirectCallbackEventArgs : EventArgs
{
    public readonly string errorMessage;
    public readonly string redirectLink;
    public OAuthRedirectCallbackEventArgs(string errorMessage, string redirectLink)
    {
        this.errorMessage = errorMessage;
        this.redirectLink = redirectLink;
    }
}

public class SignedInCallbackEventArgs : EventArgs
{
    public readonly string errorMessage;
    public readonly bool wasSuccessful;
    public SignedInCallbackEventArgs(string errorMessage, bool wasSuccessful)
    {
        this.errorMessage = errorMessage;
        this.wasSuccessful = wasSuccessful;
    }
}

/// <summary>
/// headerKeys and headerVals are parallel arrays, so the value at index i belongs to the key at
/// index i, and numHeaders is their common length. Both body and jsonData are kept, and hasJsonData
/// says which one the reader should use.
/// </summary>
public class HttpRequestCallbackEventArgs : EventArgs
{
    public readonly string errorMessage;
    public readonly string url;
    public readonly string requestType;
    public readonly string[] headerKeys;
    public readonly string[] headerVals;
    public readonly int numHeaders;
    public readonly string body;
    public readonly string jsonData;
    public readonly bool hasJsonData;
    public readonly ulong id;

    public HttpRequestCallbackEventArgs(
    string errorMessage,
    string url,
    string requestType,
    string[] headerKeys,
    string[] headerVals,
    int numHeaders,
    string body,
    string jsonData,
    bool hasJsonData,
    ulong id)
    {
        this.errorMessage = errorMessage;
        this.url = url;
        this.requestType = requestType;
        this.headerKeys = headerKeys;
        this.headerVals = headerVals;
        this.numHeaders = numHeaders;
        this.body = body;
        this.jsonData = jsonData;
        this.hasJsonData = hasJsonData;
        this.id = id;
    }
}

public delegate void OAuthRedirectCallbackEventHandler(
   Object sender, OAuthRedirectCallbackEventArgs arg);

public delegate void SignedInCallbackEventHandler(
   Object sender, SignedInCallbackEventArgs arg);

public delegate void HttpRequestCallbackEventHandler(
   Object sender, HttpRequestCallbackEventArgs arg);

namespace DM
{
    /// <summary>
    /// Drives the native auth server and turns the callbacks that this wrapper raises into the
    /// dictionaries its callers read.
    /// </summary>
    public class AuthServerWrapper : IDisposable
    {
        private readonly AuthServerNative.AuthServer _server;
        /// <summary>
        /// This is a GCHandle to this wrapper, and its IntPtr is the native context. While it is
        /// allocated it keeps the wrapper reachable, and it is freed in Dispose.
        /// </summary>
        private GCHandle _handle;
        /// <summary>
        /// These sinks stay null until their setters run, and a null sink silently drops its event.
        /// </summary>
        private Action<Dictionary<string, string>> _onSignIn;
        private Action<Dictionary<string, string>> _onSignedIn;
        private Action<Dictionary<string, string>> _onHttpRequest;

        public unsafe AuthServerWrapper(string clientId)
        {
            _server = new AuthServerNative.AuthServer(clientId);
            _handle = GCHandle.Alloc(this);
            // The handlers are subscribed before the function pointers are handed over, so any
            // callback made after SetCallbacks finds them attached.
            DomainModelingBackend.OAuthRedirectCallback += OnOAuthRedirect;
            DomainModelingBackend.SignedInCallback += OnSignedIn;
            DomainModelingBackend.HttpRequestCallback += OnHttpRequest;
            // The handle's IntPtr is the context that native code passes back to each trampoline.
            _server.SetCallbacks(&AuthCallbackTrampolines.OnSignIn, &AuthCallbackTrampolines.OnSignedIn,
                &AuthCallbackTrampolines.OnHttpRequest, (void*)GCHandle.ToIntPtr(_handle));
        }

        public void SetLocale(string lang, string jsonStrings) => _server.SetLocale(lang, jsonStrings);
        public void SetOnSignInCallback(Action<Dictionary<string, string>> callback) => _onSignIn = callback;
        public void SetOnSignedInCallback(Action<Dictionary<string, string>> callback) => _onSignedIn = callback;
        public void SetHttpCallback(Action<Dictionary<string, string>> callback) => _onHttpRequest = callback;
        public void Start() => _server.Start();
        public void Stop() => _server.Stop();
        public void RevokeToken() => _server.RevokeToken();
        public string GetBaseUrl() => _server.GetBaseUrl();
        /// <summary>
        /// requestId is expected in the decimal form produced for request_id in OnHttpRequest: an
        /// id of 42 leaves as "42" and parses back to 42. A non-numeric or out-of-range string
        /// makes ulong.Parse throw before the native server is called.
        /// </summary>
        public void ReceiveHttpRequest(string requestId, string json) => _server.ReceiveHttpRequest(ulong.Parse(requestId), json);
        public void CancelRequest(string requestId) => _server.CancelRequest(ulong.Parse(requestId));

        /// <summary>
        /// The native server is disposed before the handle is freed, because the trampolines
        /// dereference the handle. Unsubscribing removes the static events' references to this
        /// wrapper. The IsAllocated check lets a repeated call skip freeing the handle.
        /// </summary>
        public void Dispose()
        {
            _server.Dispose();
            DomainModelingBackend.OAuthRedirectCallback -= OnOAuthRedirect;
            DomainModelingBackend.SignedInCallback -= OnSignedIn;
            DomainModelingBackend.HttpRequestCallback -= OnHttpRequest;
            if (_handle.IsAllocated)
                _handle.Free();
        }

        private void OnOAuthRedirect(Object sender, OAuthRedirectCallbackEventArgs arg)
        {
            if (sender == this)
                _onSignIn?.Invoke(new Dictionary<string, string> { { "url", arg.redirectLink } });
        }

        /// <summary>
        /// Only successful sign-ins reach the caller. The login URL is fetched from the native
        /// server when the event fires and is not taken from the event args.
        /// </summary>
        private void OnSignedIn(Object sender, SignedInCallbackEventArgs arg)
        {
            // The callers append their own &-parameters to login_url, so it carries a query.
            if (sender == this && arg.wasSuccessful)
                _onSignedIn?.Invoke(new Dictionary<string, string> { { "login_url", _server.GetLoginUrl() } });
        }

        private void OnHttpRequest(Object sender, HttpRequestCallbackEventArgs arg)
        {
            if (sender != this)
                return;
            // This finds the first header whose key matches Content-Type, ignoring case. For
            // example, keys ["Accept", "content-type"] give index 1 and the value headerVals[1].
            // With no match FindIndex returns -1, and content_type becomes empty.
            int contentType = Array.FindIndex(arg.headerKeys, key => key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));
            // request_id is the decimal form of the native id, which callers pass back to
            // ReceiveHttpRequest or CancelRequest.
            _onHttpRequest?.Invoke(new Dictionary<string, string>
            {
                { "request_id", arg.id.ToString() },
                { "url", arg.url },
                { "content_type", contentType >= 0 ? arg.headerVals[contentType] : string.Empty },
                { "body", arg.hasJsonData ? arg.jsonData : arg.body },
            });
        }

        /// <summary>
        /// The native redirect parameters become managed strings, and the shared event is raised
        /// with this wrapper as sender so that OnOAuthRedirect accepts it.
        /// </summary>
        public unsafe void InvokeSignInCallback(
            std.auth_server_OAuth_redirect_callback_params* nativeParams)
        {
            DomainModelingBackend.RaiseOAuthRedirectCallback(this,
                new OAuthRedirectCallbackEventArgs(
                    nativeParams->error_message.CStr(),
                    nativeParams->redirect_link.CStr()));
        }

        public unsafe void InvokeSignedInCallback(
            std.SignedInCallback* nativeParams)
        {
            DomainModelingBackend.RaiseSignedInCallback(this,
                new SignedInCallbackEventArgs(
                    nativeParams->error_message.CStr(),
                    nativeParams->wasSuccessful));
        }

        public unsafe void InvokeHttpCallback(std.HttpReqCallBackParams* nativeParams)
        {
            // Both arrays get numHeaders slots and are filled pairwise, so index i in each refers
            // to the same native header.
            string[] headerKeys = new string[nativeParams->numHeaders];
            string[] headerVals = new string[nativeParams->numHeaders];

            for (int i = 0; i < nativeParams->numHeaders; i++)
            {
                headerKeys[i] = nativeParams->headerKeys[i].CStr();
                headerVals[i] = nativeParams->headerVals[i].CStr();
            }

            var callbackObj = new HttpRequestCallbackEventArgs(
                nativeParams->error_message.CStr(),
                nativeParams->url.CStr(),
                nativeParams->requestType.CStr(),
                headerKeys,
                headerVals,
                nativeParams->numHeaders,
                nativeParams->body.CStr(),
                nativeParams->jsonData.CStr(),
                nativeParams->hasJsonData,
                nativeParams->id
            );

            DomainModelingBackend.RaiseHttpRequestCallback(
                this, callbackObj);
        }
    }

    /// <summary>
    /// Entry points handed to native code; the context is a GCHandle
    /// to the AuthServerWrapper that receives the callback.
    /// </summary>
    internal static unsafe class AuthCallbackTrampolines
    {
        /// <summary>
        /// Rebuilding the GCHandle depends on it still being allocated, which holds until Dispose
        /// frees it. The cast fails if the context points to anything but an AuthServerWrapper.
        /// </summary>
        internal static void OnSignIn(std.auth_server_OAuth_redirect_callback_params* nativeParams, void* context)
        {
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(context));
            ((AuthServerWrapper)handle.Target).InvokeSignInCallback(nativeParams);
        }

        internal static void OnSignedIn(std.SignedInCallback* nativeParams, void* context)
        {
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(context));
            ((AuthServerWrapper)handle.Target).InvokeSignedInCallback(nativeParams);
        }

        internal static void OnHttpRequest(std.HttpReqCallBackParams* nativeParams, void* context)
        {
            GCHandle handle = GCHandle.FromIntPtr(new IntPtr(context));
            ((AuthServerWrapper)handle.Target).InvokeHttpCallback(nativeParams);
        }
    }
}
