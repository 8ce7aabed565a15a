/*
 * Wraps an HttpClient for calls to endpoints described by SitemapLink and SitemapCommand. Each
 * request runs through an Execute helper, then UpdateTokenIfHeaderExists, which can replace the
 * stored Jwt and the Bearer header. It then runs ThrowExceptionIfStatusCodeNotSuccess, which turns
 * failure statuses into exceptions and clears the Jwt on a 401 from the home host. The Query and
 * Command methods then deserialize the body and either return it or hand it to callbacks. The
 * element-taking overloads show and hide a loading indicator on the UI thread around the call.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using SharedKernel.Extensions;
using SharedKernel.GlobalModels;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public static class BradeTixHttpClientExtensions
    {
        private static readonly IHttpClientExtensions DefaultImplementation = new HttpClientExtensions();

        /// <summary>
        /// Assigning this changes how both CreateClient and CreateDefaultClient build clients. The
        /// getter is private, so outside code can set it but not read it.
        /// </summary>
        public static IHttpClientExtensions Implementation { private get; set; } = DefaultImplementation;

        public static IBradeTixHttpClient CreateClient(
            this IHttpClientFactory httpClientFactory,
            ITypedHttpClientFactory<BradeTixHttpClient> typedHttpClientFactory)
        {
            return Implementation.CreateClient(httpClientFactory, typedHttpClientFactory);
        }

        /// <summary>
        /// Routes to the same Implementation.CreateClient call as CreateClient, so both produce
        /// identical clients.
        /// </summary>
        public static IBradeTixHttpClient CreateDefaultClient(
            this IHttpClientFactory httpClientFactory,
            ITypedHttpClientFactory<BradeTixHttpClient> typedHttpClientFactory)
        {
            return Implementation.CreateClient(httpClientFactory, typedHttpClientFactory);
        }

        /// <summary>
        /// Resolves both factories with GetService, which returns null rather than throwing when a
        /// service is not registered.
        /// </summary>
        public static IBradeTixHttpClient GetHttpClient(this IServiceProvider serviceProvider)
        {
            var typedHttpClientFactory = serviceProvider.GetService<ITypedHttpClientFactory<BradeTixHttpClient>>();
            return serviceProvider.GetService<IHttpClientFactory>().CreateClient(typedHttpClientFactory);
        }

        public static IBradeTixHttpClient GetDefaultHttpClient(this IServiceProvider serviceProvider)
        {
            var typedHttpClientFactory = serviceProvider.GetService<ITypedHttpClientFactory<BradeTixHttpClient>>();
            return serviceProvider.GetService<IHttpClientFactory>().CreateDefaultClient(typedHttpClientFactory);
        }

        /// <summary>
        /// Replaces any Authorization header on the client, so it applies to every later request
        /// made through that client. ClearAuthorization and the 401 handling pass an empty token.
        /// </summary>
        public static void SetAuthorization(this HttpClient client, String token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Accept is appended on every call, while the User-Agent is cleared first, so repeated
        /// calls still leave a single User-Agent value.
        /// </summary>
        public static void SetDefaultHeaders(this HttpClient client)
        {
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // With version 2.1 and build 45, this starts with CircleMobile/2.1.45, followed in
            // parentheses by platform, OS version, manufacturer and model.
            String ua = $"CircleMobile/{Xamarin.Essentials.AppInfo.VersionString}.{Xamarin.Essentials.AppInfo.BuildString} " +
                        $"({Xamarin.Essentials.DeviceInfo.Platform}/{Xamarin.Essentials.DeviceInfo.VersionString}; " +
                        $"{Xamarin.Essentials.DeviceInfo.Manufacturer}/{Xamarin.Essentials.DeviceInfo.Model})";

            client.DefaultRequestHeaders.UserAgent.Clear();
            client.DefaultRequestHeaders.UserAgent.ParseAdd(ua);
        }
    }

    /// <summary>
    /// Shares the IStorageService with ActivationService, so the Jwt and HomeUrl written there are
    /// read and rewritten here.
    /// </summary>
    public class BradeTixHttpClient : IBradeTixHttpClient
    {
        private readonly      IFileLogger _logger;
        private readonly      IDatabaseAccess   _databaseAccess;
        private readonly      IStorageService   _storageService;
        /// <summary>
        /// Default limit for any request whose caller supplies no CancellationToken. It is applied
        /// per token through CreateCancellationToken, not through HttpClient.Timeout.
        /// </summary>
        private static readonly TimeSpan          HttpTimeout = TimeSpan.FromSeconds(60);
        
        /// <summary>
        /// Holds the Authorization header shared by all requests from this instance, so a token set
        /// from one response is sent with every later one.
        /// </summary>
        public  HttpClient  BaseClient { get; private set; }

        public BradeTixHttpClient(HttpClient   baseClient, IDatabaseAccess databaseAccess,
                                    IStorageService storageService, ILogManager logManager)
        {
            BaseClient       = baseClient;
            _databaseAccess  = databaseAccess;
            _storageService  = storageService;
            _logger          = logManager.GetLogger();
        }

        /// <summary>
        /// Static wrapper around the constructor, taking the same arguments.
        /// </summary>
        public static BradeTixHttpClient Factory(HttpClient baseClient, IDatabaseAccess databaseAccess,
                                                   IStorageService storageService, ILogManager logManager)
        {
            return new BradeTixHttpClient(baseClient, databaseAccess, storageService, logManager);
        }

        /// <summary>
        /// Does nothing for null. Otherwise the change is posted to the main thread: a ListView
        /// shows its refresh spinner, any other View becomes visible, and other types are ignored.
        /// </summary>
        private static void ShowLoading<TElement>(TElement el)
        {
            if (el == null)
            {
                return;
            }

            Device.BeginInvokeOnMainThread(() => 
            {
                if (el is ListView listView)
                {
                    listView.IsRefreshing = true;
                }
                else if (el is View viewEl)
                {
                    viewEl.IsVisible = true;
                }
            });
        }

        /// <summary>
        /// Mirror of ShowLoading. Both are posted with BeginInvokeOnMainThread, so they run in the
        /// order queued, after the calling code has already moved on.
        /// </summary>
        private static void HideLoading<TElement>(TElement el)
        {
            if (el == null)
            {
                return;
            }
            
            Device.BeginInvokeOnMainThread(() => 
            {
                if (el is ListView listView)
                {
                    listView.IsRefreshing = false;
                }
                else if (el is View viewEl)
                {
                    viewEl.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// Every caller runs this before the status check, so even a failing response that carries
        /// the header still replaces the token.
        /// </summary>
        private void UpdateTokenIfHeaderExists(HttpResponseMessage response)
        {
            // Header names are compared upper-cased, so any casing of Set-Authorization matches.
            // When the header is absent, the default pair has a null Value and nothing changes.
            var setAuthorization = response.Headers.SingleOrDefault(x => x.Key.ToUpperInvariant() == "SET-AUTHORIZATION");
            if (setAuthorization.Value != null && setAuthorization.Value.Any())
            {
                // Only the first value is used. It is persisted as Jwt and set on BaseClient so
                // the next request sends it.
                var jwt = setAuthorization.Value.First();

                _storageService.Set(ApplicationProperties.Jwt, jwt);
                BaseClient.SetAuthorization(jwt);
            }
        }

        /// <summary>
        /// Leaves a Bearer header with an empty token rather than removing the header, and does not
        /// touch the stored Jwt.
        /// </summary>
        public void ClearAuthorization()
        {
            BaseClient.SetAuthorization("");
        }

        /// <summary>
        /// Supports only GET; any other method throws InvalidOperationException before a request is
        /// made.
        /// </summary>
        public async Task<TResult> QueryAsync<TResult>(SitemapLink link)
        {
            if (link.Method.ToUpper().Equals("GET"))
            {
                HttpResponseMessage response = await ExecuteGet(link);
                UpdateTokenIfHeaderExists(response);
                await ThrowExceptionIfStatusCodeNotSuccess(response);

                String responseString = await response.Content.ReadAsStringAsync();
                // A null result from the Deserialize extension is logged with the URL and raw
                // body, then raised as an HttpAppException.
                TResult responseObj   = responseString.Deserialize<TResult>();

                if (responseObj == null)
                {
                    _logger.Fatal($"HttpClient:DeserializeError:Url:{link.Href}");
                    _logger.Fatal($"HttpClient:DeserializeError:ResponseString:{responseString}");
                    throw new HttpAppException("There was an error communicating the response from the the TMS.  Please try again.");
                }

                return responseObj;
            }

            throw new InvalidOperationException("Invalid Http Method.");
        }

        /// <summary>
        /// GET ignores payload. POST serializes it as UTF-8 JSON and rebuilds the link as a
        /// SitemapCommand so ExecutePost can send it. Any other method throws
        /// InvalidOperationException.
        /// </summary>
        public async Task<TResult> QueryAsync<TResult>(SitemapLink link, object payload)
        {
            if (link.Method.ToUpper().Equals("GET"))
            {
                HttpResponseMessage response = await ExecuteGet(link);
                UpdateTokenIfHeaderExists(response);
                await ThrowExceptionIfStatusCodeNotSuccess(response);

                String responseString = await response.Content.ReadAsStringAsync();
                TResult responseObj   = responseString.Deserialize<TResult>();

                if (responseObj == null)
                {
                    _logger.Fatal($"HttpClient:DeserializeError:Url:{link.Href}");
                    _logger.Fatal($"HttpClient:DeserializeError:ResponseString:{responseString}");
                    throw new HttpAppException("There was an error communicating the response from the the TMS.  Please try again.");
                }

                return responseObj;
            }

            if (link.Method.ToUpper().Equals("POST"))
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                SitemapCommand command = new SitemapCommand(link.Rel, link.Href, link.Method);
                HttpResponseMessage response = await ExecutePost(command, content);
                UpdateTokenIfHeaderExists(response);
                await ThrowExceptionIfStatusCodeNotSuccess(response);
    
                String responseString = await response.Content.ReadAsStringAsync();
                TResult responseObj = responseString.Deserialize<TResult>();

                if (responseObj == null)
                {
                    _logger.Fatal($"HttpClient:DeserializeError:Url:{link.Href}");
                    _logger.Fatal($"HttpClient:DeserializeError:ResponseString:{responseString}");
                    throw new HttpAppException("There was an error communicating the response from the the TMS.  Please try again.");
                }

                return responseObj;

            }

            throw new InvalidOperationException("Unknown method");

        }

        /// <summary>
        /// Supports only GET; other methods throw before the indicator is shown. cb receives the
        /// result before it is returned. Any failure, including one thrown by cb, is passed to
        /// errorCb and then rethrown, and the indicator is hidden in every case.
        /// </summary>
        public async Task<TResult> QueryAsync<TElement, TResult>(TElement el, SitemapLink link, Func<TResult, Task> cb, Func<Exception, Task> errorCb = null)
        {
            if (link.Method.ToUpper().Equals("GET"))
            {
                ShowLoading(el);
                try
                {
                    HttpResponseMessage response = await ExecuteGet(link);
                    UpdateTokenIfHeaderExists(response);
                    await ThrowExceptionIfStatusCodeNotSuccess(response);

                    String responseString = await response.Content.ReadAsStringAsync();
                    TResult responseObj = responseString.Deserialize<TResult>();

                    if (responseObj == null)
                    {
                        _logger.Fatal($"HttpClient:DeserializeError:Url:{link.Href}");
                        _logger.Fatal($"HttpClient:DeserializeError:ResponseString:{responseString}");
                        throw new HttpAppException("There was an error communicating the response from the the TMS.  Please try again.");
                    }

                    await cb.Invoke(responseObj);
                    return responseObj;
                }
                catch (Exception ex)
                {
                    if (errorCb != null)
                    {
                        await errorCb.Invoke(ex);
                    }

                    throw;
                }
                finally
                {
                    HideLoading(el);
                }
            }

            throw new InvalidOperationException("Invalid Http Method.");
        }

        /// <summary>
        /// Sends PUT or POST. For any other method it logs and returns false without sending
        /// anything.
        /// </summary>
        public async Task<bool> CommandAsync(SitemapCommand link, Object payload)
        {
            StringContent content      = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            HttpResponseMessage response;

            if (link.Method.ToUpper().Equals("PUT"))
            {
                response = await ExecutePut(link, content);
                UpdateTokenIfHeaderExists(response);
            } 
            else if (link.Method.ToUpper().Equals("POST"))
            {
                response = await ExecutePost(link, content);
                UpdateTokenIfHeaderExists(response);
            }
            else
            {
                _logger.Fatal("HttpClient:UnexpectedError:InvalidHttpMethod");
                return false;
            }

            await ThrowExceptionIfStatusCodeNotSuccess(response);
            // A non-success status throws on the line above, so whenever this line runs it returns
            // true.
            return response.IsSuccessStatusCode;
        }
        
        /// <summary>
        /// Always sends a POST, whatever link.Method holds. A null deserialization is logged and
        /// thrown as HttpAppException.
        /// </summary>
        public async Task<TResult> CommandAsync<TResult>(SitemapCommand link, Object payload)
        {
            StringContent content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await ExecutePost(link, content);
            UpdateTokenIfHeaderExists(response);
            await ThrowExceptionIfStatusCodeNotSuccess(response);

            String responseString = await response.Content.ReadAsStringAsync();
            TResult responseObj = responseString.Deserialize<TResult>();

            if (responseObj == null)
            {
                _logger.Fatal($"HttpClient:DeserializeError:Url:{link.Href}");
                _logger.Fatal($"HttpClient:DeserializeError:ResponseString:{responseString}");
                throw new HttpAppException("There was an error communicating the response from the the TMS.  Please try again.");
            }

            return responseObj;
        }

        /// <summary>
        /// Serializes content to JSON and uses a fresh 60-second token. Because cb takes a TResult,
        /// the call binds to the CommandHttpContent overload that deserializes the response.
        /// </summary>
        public Task CommandAsync<TElement, TResult>(TElement el, SitemapCommand link, Object content, Func<TResult, Task> cb, Func<Exception, Task> errorCb = null)
        {
            StringContent stringContent = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
            return CommandHttpContent(el, link, stringContent, CreateCancellationToken(), cb, errorCb);
        }

        /// <summary>
        /// Status-only variant: sends PUT or POST and reads no body. Any other method is logged and
        /// ignored without an error.
        /// </summary>
        public async Task CommandHttpContent(SitemapCommand link, HttpContent content)
        {
            HttpResponseMessage response;

            if (link.Method.ToUpper().Equals("PUT"))
            {
                response = await ExecutePut(link, content);
                UpdateTokenIfHeaderExists(response);
            }
            else if (link.Method.ToUpper().Equals("POST"))
            {
                response = await ExecutePost(link, content);
                UpdateTokenIfHeaderExists(response);
            }
            else
            {
                _logger.Fatal("HttpClient:UnexpectedError:InvalidHttpMethod");
                return;
            }

            await ThrowExceptionIfStatusCodeNotSuccess(response);
        }

        /// <summary>
        /// Adds the default 60-second token and forwards to the deserializing overload.
        /// </summary>
        public async Task CommandHttpContent<TElement, TResult>(TElement el, SitemapCommand link, HttpContent content, Func<TResult, Task> cb, Func<Exception, Task> errorCb = null)
        {
            await CommandHttpContent(el, link, content, CreateCancellationToken(), cb, errorCb);
        }

        /// <summary>
        /// For callers that need no response body. Failures from the status check or from cb go to
        /// errorCb and are then swallowed; without errorCb they are rethrown. Errors while sending,
        /// such as the token timing out, fall outside the inner try and always propagate. The
        /// finally hides the indicator even on the early return for an unknown method.
        /// </summary>
        public async Task CommandHttpContent<TElement>(TElement el, SitemapCommand link, HttpContent content, CancellationToken cancellationToken, Func<Task> cb, Func<Exception, Task> errorCb = null)
        {
            try
            {
                ShowLoading(el);
                HttpResponseMessage response;

                if (link.Method.ToUpper().Equals("PUT"))
                {
                    response = await ExecutePut(link, content, cancellationToken);
                    UpdateTokenIfHeaderExists(response);
                }
                else if (link.Method.ToUpper().Equals("POST"))
                {
                    response = await ExecutePost(link, content, cancellationToken);
                    UpdateTokenIfHeaderExists(response);
                }
                else
                {
                    _logger.Fatal("HttpClient:UnexpectedError:InvalidHttpMethod");
                    return;
                }

                try
                {
                    await ThrowExceptionIfStatusCodeNotSuccess(response);
                    await cb.Invoke();
                }
                catch (Exception ex)
                {
                    if (errorCb != null)
                    {
                        await errorCb.Invoke(ex);
                    }
                    else
                    {
                        throw;
                    }
                }

            }
            finally
            {
                HideLoading(el);
            }
        }

        /// <summary>
        /// A failing status or a null deserialization is passed to errorCb, and the method returns
        /// without calling cb; without errorCb, both throw. Send errors and exceptions thrown by cb
        /// propagate without reaching errorCb.
        /// </summary>
        public async Task CommandHttpContent<TElement, TResult>(TElement el, SitemapCommand link, HttpContent content, CancellationToken cancellationToken, Func<TResult, Task> cb, Func<Exception, Task> errorCb = null)
        {
            try
            {
                ShowLoading(el);
                HttpResponseMessage response;

                if (link.Method.ToUpper().Equals("PUT"))
                {
                    response = await ExecutePut(link, content, cancellationToken);
                    UpdateTokenIfHeaderExists(response);
                }
                else if (link.Method.ToUpper().Equals("POST"))
                {
                    response = await ExecutePost(link, content, cancellationToken);
                    UpdateTokenIfHeaderExists(response);
                }
                else
                {
                    _logger.Fatal("HttpClient:UnexpectedError:InvalidHttpMethod");
                    return;
                }

                try
                {
                    await ThrowExceptionIfStatusCodeNotSuccess(response);
                }
                catch (Exception ex)
                {
                    if (errorCb != null)
                    {
                        await errorCb.Invoke(ex);
                        return;
                    }
                    else
                    {
                        throw;
                    }
                }

                String responseString = await response.Content.ReadAsStringAsync();
                TResult responseObj = responseString.Deserialize<TResult>();

                if (responseObj == null)
                {
                    _logger.Fatal($"HttpClient:DeserializeError:Url:{link.Href}");
                    _logger.Fatal($"HttpClient:DeserializeError:ResponseString:{responseString}");
                    if (errorCb != null)
                    {
                        await errorCb.Invoke(new HttpAppException("There was an error communicating the response from the the TMS.  Please try again."));
                        return;
                    }

                    throw new HttpAppException("There was an error communicating the response from the the TMS.  Please try again.");
                }

                await cb.Invoke(responseObj);
            }
            finally
            {
                HideLoading(el);
            }
        }

        /// <summary>
        /// Reads the body first so each branch can log or parse it, then maps the status. A 401
        /// becomes AppException. A 400 becomes the server's message or a generic HttpAppException.
        /// A 500 and every other failure become HttpAppException with different texts.
        /// </summary>
        private async Task ThrowExceptionIfStatusCodeNotSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                String responseString = await response.Content.ReadAsStringAsync();

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // HttpClient requests to other sites should not consider their error responses to be something that clears the Jwt

                    _logger.Fatal($"HttpClient:Unauthorized:{responseString}");

                    Uri homeUri = new Uri(_storageService.Get(ApplicationProperties.HomeUrl));
                    if (response.RequestMessage.RequestUri.Host == homeUri.Host)
                    {
                        _logger.Fatal($"HttpClient:Unauthorized:ClearJwt");
                        _storageService.Set(ApplicationProperties.Jwt, "");
                        BaseClient.SetAuthorization("");
                    }
                    else
                    {
                        _logger.Fatal($"HttpClient:Unauthorized:DifferentHosts:{response.RequestMessage.RequestUri.Host}:{homeUri.Host}");
                    }

                    // Sent on every 401, whether or not the Jwt was cleared, with this client as
                    // sender, so subscribers registered for BradeTixHttpClient receive it.
                    MessagingCenter.Send(this, "RefreshHome");

                    throw new AppException("Circle Mobile is not activated. Contact dispatch to send you an activation link or activation code.");
                }

                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // The body is expected to be an object whose Error holds a Message. The
                    // null-conditional chain lets a body of any other shape fall through to the
                    // generic message.
                    var error = responseString.Deserialize<HttpErrorProblemJson>();
                    _logger.Fatal($"HttpClient:ProblemJsonError:{responseString}");

                    if (!String.IsNullOrWhiteSpace(error?.Error?.Message))
                    {
                        throw new AppException(error.Error.Message);
                    }

                    throw new HttpAppException("Invalid Request.  Please try again.");
                }

                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    throw new HttpAppException("There was an error with the the TMS.  Please try again.");
                }

                throw new HttpAppException("There was an error communicating with the TMS.  Please try again.");
            }
        }
        
        /// <summary>
        /// Each call creates a new source whose timer starts now, not when a request begins. The
        /// source is not kept, so only its timer can cancel the token.
        /// </summary>
        public CancellationToken CreateCancellationToken(TimeSpan cancelAfter)
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(cancelAfter);
            return cancellationTokenSource.Token;
        }

        public CancellationToken CreateCancellationToken()
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(HttpTimeout);
            return cancellationTokenSource.Token;
        }

        /// <summary>
        /// Href is passed to HttpClient as a string, so a relative value resolves against
        /// BaseClient.BaseAddress. The overloads without a token give each request its own default
        /// timeout.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteGet(SitemapLink link)
        {
            return await BaseClient.GetAsync(link.Href, CreateCancellationToken());
        }

        private async Task<HttpResponseMessage> ExecutePut(SitemapCommand link, HttpContent content)
        {
            return await BaseClient.PutAsync(link.Href, content, CreateCancellationToken());
        }

        /// <summary>
        /// Used by the callback overloads, so the caller's token bounds the request instead of a
        /// fresh one.
        /// </summary>
        private async Task<HttpResponseMessage> ExecutePut(SitemapCommand link, HttpContent content, CancellationToken cancellationToken)
        {
            return await BaseClient.PutAsync(link.Href, content, cancellationToken);
        }


        private async Task<HttpResponseMessage> ExecutePost(SitemapCommand link, HttpContent content)
        {
            return await BaseClient.PostAsync(link.Href, content, CreateCancellationToken());
        }

        private async Task<HttpResponseMessage> ExecutePost(SitemapCommand link, HttpContent content, CancellationToken cancellationToken)
        {
            return await BaseClient.PostAsync(link.Href, content, cancellationToken);
        }

    }

    public class HttpError
    {
        public String Message { get; set; }
    }

    /// <summary>
    /// Shape read from 400 responses. A missing Error or Message leaves the generic text in use.
    /// </summary>
    public class HttpErrorProblemJson
    {
        public Error Error { get; set; }
    }

    public class Error
    {
        public string Message { get; set; }
    }

}
