/*
 * Supplies the helpers the other tests share: an HTTP handler that records requests and returns
 * scripted responses, a counter for MessagingCenter messages, and builders for the program's own
 * storage and HTTP client factory. Storage() starts each caller on a new empty folder. Factory()
 * routes every request of the clients it builds through the given FakeHandler, so tests inspect
 * Sent after a call. The logger is one static instance used by all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SyreRix.Droid.Services.DependencyServices;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Services;
using Xamarin.Forms;

namespace SyreRix.Tests
{
    /// <summary>Answers each request with Respond (200 "{}" by default) and keeps what was sent.</summary>
    sealed class FakeHandler : HttpClientHandler
    {
        public readonly List<(HttpRequestMessage Request, string Body)> Sent = new List<(HttpRequestMessage, string)>();
        public Func<HttpRequestMessage, HttpResponseMessage> Respond = _ => Fakes.Json("{}");

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is recorded before Respond runs, with a null body when it has no
            // content.
            Sent.Add((request, request.Content == null ? null : await request.Content.ReadAsStringAsync()));
            var response = Respond(request);
            // Ties the response to its request, so code reading response.RequestMessage sees the
            // request that was sent.
            response.RequestMessage = request;
            return response;
        }
    }

    /// <summary>Counts a MessagingCenter message from TSender while alive.</summary>
    sealed class Listener<TSender> : IDisposable where TSender : class
    {
        readonly string _message;
        public int Count;

        public Listener(string message)
        {
            _message = message;
            // The listener itself is the subscriber, so Dispose removes exactly this subscription;
            // tests wrap it in using so counting stops when the test ends.
            MessagingCenter.Subscribe<TSender>(this, message, _ => Count++);
        }

        public void Dispose() => MessagingCenter.Unsubscribe<TSender>(this, _message);
    }

    static class Fakes
    {
        public static readonly ILogManager Log = new LoggingServiceManager();

        /// <summary>The program's own storage over a fresh data folder, as Android gives a newly installed app.</summary>
        public static IStorageService Storage()
        {
            // A GUID-named temp folder is made per call and the Application built before the
            // storage, so no two callers share stored values.
            new Android.App.Application(Path.Combine(Path.GetTempPath(), "syrerix-tests", Guid.NewGuid().ToString("N")));
            return new StorageServiceImplementation();
        }

        public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
            new HttpResponseMessage(status) { Content = new StringContent(json) };

        public static BradeTixHttpClientFactory Factory(IStorageService storage, FakeHandler handler) =>
            BradeTixHttpClientFactory.Factory(null, Log, storage, handler);
    }
}
