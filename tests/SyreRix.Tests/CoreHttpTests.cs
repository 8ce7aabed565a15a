/*
 * Tests the HTTP client built by the program's factory, with every request answered by a
 * FakeHandler and a fresh storage holding a home URL on port 5000 and the JWT "old". Requests go
 * through QueryAsync or CommandAsync with a sitemap link or command, and the tests then read the
 * JWT back from storage and the Authorization header from the recorded requests.
 * HomeEntryService.Data and LastUpdated are static, so the constructor and Dispose clear the
 * cached home around each test.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SharedKernel.GlobalModels;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using Xunit;

namespace SyreRix.Tests
{
    public class CoreHttpTests : IDisposable
    {
        readonly IStorageService _storage = Fakes.Storage();
        readonly FakeHandler _handler = new FakeHandler();
        readonly IBradeTixHttpClient _client;

        public CoreHttpTests()
        {
            _storage.Set(ApplicationProperties.HomeUrl, "http://127.0.0.1:5000/home");
            _storage.Set(ApplicationProperties.Jwt, "old");
            _client = Fakes.Factory(_storage, _handler).GetHttpClient();
            HomeEntryService.Data = null;
        }

        public void Dispose() => HomeEntryService.Data = null;

        Task Get(string url) => _client.QueryAsync<HomeViewModel>(new SitemapLink("Home", url));

        [Fact]
        public async Task Unauthorized_ClearsJwtOnlyForHomeHost_AndAlwaysRefreshesHome()
        {
            // Every request gets a 401 with an empty body, so each call below throws AppException.
            _handler.Respond = _ => Fakes.Json("", HttpStatusCode.Unauthorized);
            using var refresh = new Listener<BradeTixHttpClient>("RefreshHome");

            // localhost isn't the home host, so the JWT stays, yet a RefreshHome message is still
            // sent.
            await Assert.ThrowsAsync<AppException>(() => Get("http://localhost/x"));
            Assert.Equal("old", _storage.Get(ApplicationProperties.Jwt));
            Assert.Equal(1, refresh.Count);

            // Only the host is compared: another port on the home host still clears it.
            var ex = await Assert.ThrowsAsync<AppException>(() => Get("http://127.0.0.1/x"));
            Assert.Equal("Circle Mobile is not activated. Contact dispatch to send you an activation link or activation code.", ex.Message);
            // The JWT is stored as an empty string rather than deleted.
            Assert.Equal("", _storage.Get(ApplicationProperties.Jwt));
            Assert.Equal(2, refresh.Count);
            // The next request goes without the JWT.
            await Assert.ThrowsAsync<AppException>(() => Get("http://localhost/x"));
            // The third request still carries an Authorization header, only with an empty
            // parameter.
            Assert.Equal(new[] { "old", "old", "" }, _handler.Sent.Select(s => s.Request.Headers.Authorization.Parameter));
        }

        /// <summary>
        /// A 400 whose body has Error.Message surfaces that message as a plain AppException; a 400
        /// without it, a 500 and a 404 each become HttpAppException with a fixed message chosen by
        /// status.
        /// </summary>
        [Theory]
        [InlineData(400, "{\"Error\":{\"Message\":\"Order already closed\"}}", typeof(AppException), "Order already closed")]
        [InlineData(400, "{}", typeof(HttpAppException), "Invalid Request.  Please try again.")]
        [InlineData(500, "", typeof(HttpAppException), "There was an error with the the TMS.  Please try again.")]
        [InlineData(404, "", typeof(HttpAppException), "There was an error communicating with the TMS.  Please try again.")]
        public async Task FailingStatus_ThrowsItsMessage(int status, string body, Type type, string message)
        {
            _handler.Respond = _ => Fakes.Json(body, (HttpStatusCode)status);
            // The exception is captured rather than expected, so its exact type can be compared
            // against the type in the data row.
            var ex = await Record.ExceptionAsync(() => _client.CommandAsync(new SitemapCommand("Note", "http://127.0.0.1/note", "POST")));
            Assert.IsType(type, ex);
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public async Task SetAuthorization_IsKeptEvenWhenTheRequestFails()
        {
            _handler.Respond = _ =>
            {
                var response = Fakes.Json("", HttpStatusCode.InternalServerError);
                // The server hands out a new JWT in Set-Authorization alongside a 500.
                response.Headers.TryAddWithoutValidation("Set-Authorization", "new");
                return response;
            };

            await Assert.ThrowsAsync<HttpAppException>(() => Get("http://127.0.0.1/x"));
            // The new JWT is stored even though the call threw.
            Assert.Equal("new", _storage.Get(ApplicationProperties.Jwt));
            // The next request carries it.
            await Assert.ThrowsAsync<HttpAppException>(() => Get("http://127.0.0.1/x"));
            // It is sent under the Bearer scheme.
            Assert.Equal("Bearer new", _handler.Sent.Last().Request.Headers.Authorization.ToString());
        }

        [Fact]
        public async Task FetchHome_CachesFiveMinutesUnlessForced_AndNeedsJwt()
        {
            // Only storage, the HTTP factory, Tracking and the log are passed; every other
            // dependency is null.
            var home = HomeEntryService.Factory(_storage, null, Fakes.Factory(_storage, _handler), null, null,
                Tracking.Factory(_storage, null), null, Fakes.Log);

            var first = await home.FetchHome();
            // The second call returns the same cached instance without a request.
            Assert.Same(first, await home.FetchHome());
            // 4.9 minutes old is still inside the five-minute window, so the handler has seen only
            // the first request.
            HomeEntryService.LastUpdated = DateTime.UtcNow.AddMinutes(-4.9);
            await home.FetchHome();
            Assert.Single(_handler.Sent);

            await home.FetchHome(new FetchHomeOptions { Force = true });
            // The forced call made the second request; exactly five minutes old then counts as
            // stale, so the next call makes the third.
            HomeEntryService.LastUpdated = DateTime.UtcNow.AddMinutes(-5);
            await home.FetchHome();
            Assert.Equal(3, _handler.Sent.Count);
            // Each fetch goes to the stored home URL.
            Assert.Equal("http://127.0.0.1:5000/home", _handler.Sent[2].Request.RequestUri.ToString());

            // A whitespace JWT counts as missing: the forced fetch throws NoAccountsException
            // before any request, so the count stays at 3.
            _storage.Set(ApplicationProperties.Jwt, " ");
            await Assert.ThrowsAsync<NoAccountsException>(() => home.FetchHome(new FetchHomeOptions { Force = true }));
            Assert.Equal(3, _handler.Sent.Count);
        }
    }
}
