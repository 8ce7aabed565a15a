using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharedKernel.GlobalModels;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace SyreRix.Tests
{
    /// <summary>In-memory storage with the Android one's rules: strings as they are, typed values as JSON, unreadable JSON as the default.</summary>
    sealed class MemoryStorage : IStorageService
    {
        public readonly Dictionary<ApplicationProperties, string> Values = new Dictionary<ApplicationProperties, string>();

        public string Get(ApplicationProperties key, string defaultValue = null) => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public void Set(ApplicationProperties key, string value) => Values[key] = value;
        public void Set<T>(ApplicationProperties key, T value) => Set(key, JsonConvert.SerializeObject(value));
        public void Delete(ApplicationProperties key) => Values.Remove(key);
        public bool Has(ApplicationProperties key) => Values.ContainsKey(key);

        public T Get<T>(ApplicationProperties key, T defaultValue = default(T))
        {
            try { return JsonConvert.DeserializeObject<T>(Get(key, JsonConvert.SerializeObject(defaultValue))); }
            catch { return default(T); }
        }
    }

    sealed class NoLog : ILogManager, IFileLogger
    {
        public IFileLogger GetLogger(string callerFilePath = "") => this;
        public void Debug(string message) { }
        public void Error(string message) { }
        public void Error(string message, Exception exception) { }
        public void Fatal(string message) { }
    }

    /// <summary>Answers each request with Respond (200 "{}" by default) and keeps what was sent.</summary>
    sealed class FakeHandler : HttpClientHandler
    {
        public readonly List<(HttpRequestMessage Request, string Body)> Sent = new List<(HttpRequestMessage, string)>();
        public Func<HttpRequestMessage, HttpResponseMessage> Respond = _ => Fakes.Json("{}");

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add((request, request.Content == null ? null : await request.Content.ReadAsStringAsync()));
            var response = Respond(request);
            response.RequestMessage = request;
            return response;
        }
    }

    sealed class FakeDevice : IDevice
    {
        public Task<bool> HasPushNotifications() => Task.FromResult(true);
    }

    sealed class TempDatabase : IDatabaseAccess
    {
        public string DatabasePath() => Path.Combine(Path.GetTempPath(), "syrerix-tests.db3");
    }

    /// <summary>Counts a MessagingCenter message from TSender while alive.</summary>
    sealed class Listener<TSender> : IDisposable where TSender : class
    {
        readonly string _message;
        public int Count;

        public Listener(string message)
        {
            _message = message;
            MessagingCenter.Subscribe<TSender>(this, message, _ => Count++);
        }

        public void Dispose() => MessagingCenter.Unsubscribe<TSender>(this, _message);
    }

    static class Fakes
    {
        public static readonly NoLog Log = new NoLog();

        public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
            new HttpResponseMessage(status) { Content = new StringContent(json) };

        public static BradeTixHttpClientFactory Factory(IStorageService storage, FakeHandler handler) =>
            BradeTixHttpClientFactory.Factory(null, Log, storage, handler);

        /// <summary>
        /// Registers the instances for DependencyService.Get. Its first Get reads the assemblies
        /// from Device.PlatformServices, so a bare one is lent for that call when none is set.
        /// </summary>
        public static void Register<T>(T instance) where T : class
        {
            DependencyService.RegisterSingleton(instance);
            try
            {
                _ = Device.PlatformServices;
                DependencyService.Get<T>();
            }
            catch (InvalidOperationException)
            {
                Device.PlatformServices = new BarePlatform();
                DependencyService.Get<T>();
                Device.PlatformServices = null;
            }
        }

        sealed class BarePlatform : IPlatformServices
        {
            public bool IsInvokeRequired => false;
            public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
            public string RuntimePlatform => "Test";
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public void BeginInvokeOnMainThread(Action action) => throw new NotSupportedException();
            public Ticker CreateTicker() => throw new NotSupportedException();
            public string GetHash(string input) => throw new NotSupportedException();
            public string GetMD5Hash(string input) => throw new NotSupportedException();
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotSupportedException();
            public Color GetNamedColor(string name) => throw new NotSupportedException();
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
            public void QuitApplication() => throw new NotSupportedException();
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
        }
    }
}
