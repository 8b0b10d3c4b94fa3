/*
 * Starts AuthServerWrapper instances and drives them with HttpClient. One test follows the sign-in
 * link and checks that the callbacks reach only the wrapper that served the request. Another posts
 * relayed requests and answers or cancels them from the HTTP callback. A third runs
 * DispatchEventHandler's queue directly. Callbacks complete TaskCompletionSources, and every await
 * is capped by Wait, so a missing callback fails the test instead of hanging it.
 */
using System.Net;
using System.Text;
using DM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WelraDex.Tests
{
    // Sign-in and the relay of the page's requests, through AuthServerWrapper over the
    // sign-in stand-in, as MainUI drives it.
    public class SignInTests
    {
        /// <summary>
        /// Upper bound on each wait for a callback or a reply.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task FollowingTheSignInLinkGivesLoginUrlToThisWrapperOnly()
        {
            using var server = new AuthServerWrapper("client");
            // A second wrapper with its own callbacks is never started; it shows that callbacks
            // are not shared between instances.
            using var other = new AuthServerWrapper("other");
            var signInUrl = new TaskCompletionSource<string>();
            var loginUrl = new TaskCompletionSource<string>();
            bool otherCalled = false;
            // These locale strings are what the completion page shows after sign-in.
            server.SetLocale("en", JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "signin_complete_title", "Sign in with your Browser" },
                { "signin_complete_body", "Signed in! You can close this tab." },
            }));
            // TrySetResult keeps a repeated callback from throwing once the result is already set.
            server.SetOnSignInCallback(args => signInUrl.TrySetResult(args["url"]));
            server.SetOnSignedInCallback(args => loginUrl.TrySetResult(args["login_url"]));
            other.SetOnSignInCallback(args => otherCalled = true);
            other.SetOnSignedInCallback(args => otherCalled = true);
            server.Start();

            using var client = new HttpClient();
            // Requesting signin makes the wrapper raise the sign-in callback with the link to
            // follow.
            await client.GetStringAsync(server.GetBaseUrl() + "signin");
            string link = await signInUrl.Task.WaitAsync(Wait);
            // Following the link completes the sign-in and raises the signed-in callback with the
            // login url.
            string page = await client.GetStringAsync(link);
            string login = await loginUrl.Task.WaitAsync(Wait);

            Assert.Contains("Signed in! You can close this tab.", page);
            // The sign-in leads to the product's page, not back to the sign-in server.
            Assert.DoesNotContain(server.GetBaseUrl(), login);
            Assert.Contains("?client_id=client", login);
            Assert.False(otherCalled);
        }

        [Fact]
        public async Task RelayedRequestComesBackWithTheGivenJsonOrCancelled()
        {
            using var server = new AuthServerWrapper("client");
            // Each relayed request arrives here with its id, url, content type and body. The reply
            // is keyed by request_id, so it goes back to the POST that is waiting for it.
            server.SetHttpCallback(args =>
            {
                if (args["body"].Contains("cancel"))
                    server.CancelRequest(args["request_id"]);
                else
                    server.ReceiveHttpRequest(args["request_id"], JsonConvert.SerializeObject(new { url = args["url"], type = args["content_type"], body = args["body"] }));
            });
            server.Start();
            // Escaping the target url keeps its ':' and '/' inside one query value.
            string relay = server.GetBaseUrl() + "request?url=" + Uri.EscapeDataString("https://api.example/tx");

            using var client = new HttpClient();
            // The two requests are sent one after the other, and each must be answered or
            // cancelled within Wait.
            using var answered = await client.PostAsync(relay, new StringContent("{\"txn\":1}", Encoding.UTF8, "application/json")).WaitAsync(Wait);
            using var cancelled = await client.PostAsync(relay, new StringContent("{\"cancel\":1}", Encoding.UTF8, "application/json")).WaitAsync(Wait);

            var json = JObject.Parse(await answered.Content.ReadAsStringAsync());
            Assert.Equal("https://api.example/tx", (string)json["url"]);
            // StringContent appends a charset to the content type, so only the start is compared.
            Assert.StartsWith("application/json", (string)json["type"]);
            Assert.Equal("{\"txn\":1}", (string)json["body"]);
            Assert.False(cancelled.IsSuccessStatusCode);
            // A cancelled request comes back with a non-success status and the body "cancelled".
            Assert.Equal("cancelled", await cancelled.Content.ReadAsStringAsync());
        }

        [Fact]
        public void RequestsQueuedBeforeTheEventRunsAreEachDispatchedWithTheirOwnValues()
        {
            // Both actions are queued before Execute runs, and each writes the handler's shared
            // Url, RequestID and Source. Execute is expected to raise OnExecute after each action,
            // so each dispatch sees its own values rather than the last ones written.
            var handler = new DispatchEventHandler();
            var dispatched = new List<(string, string, DispatchSource)>();
            // RequestID is read from the handler at the moment the event fires, which shows
            // whether the values were overwritten.
            handler.OnExecute += (url, source) => dispatched.Add((url, handler.RequestID, source));
            // foreach gives each lambda its own copy of id.
            foreach (var id in new[] { "1", "2" })
            {
                handler.Pending.Enqueue(() =>
                {
                    handler.Url = "https://api.example/" + id;
                    handler.RequestID = id;
                    handler.Source = DispatchSource.HttpRequest;
                });
            }

            // Execute is called with no UIApplication.
            handler.Execute(null);

            Assert.Equal(new[] { ("https://api.example/1", "1", DispatchSource.HttpRequest), ("https://api.example/2", "2", DispatchSource.HttpRequest) }, dispatched);
        }
    }
}
