/*
 * Defines the HTTP client over sitemap links and commands. QueryAsync reads a result from a link,
 * CommandAsync posts an optional payload, and CommandHttpContent sends raw content. The callback
 * overloads take an element along with success and optional error callbacks, and
 * CreateCancellationToken makes a token that cancels after the given time.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;

namespace SyreRix.SharedKernel.Services
{
    public interface IBradeTixHttpClient
    {
        void ClearAuthorization();
        Task<TResult> QueryAsync<TResult>(SitemapLink link);
        Task<TResult> QueryAsync<TElement, TResult>(TElement el, SitemapLink link, Func<TResult, Task> cb, Func<Exception, Task> errorCb = null);
        Task<bool> CommandAsync(SitemapCommand link, Object payload = null);
        Task<TResult> CommandAsync<TResult>(SitemapCommand link, Object payload);
        Task CommandHttpContent(SitemapCommand link, HttpContent content);
        Task CommandHttpContent<TElement>(TElement el, SitemapCommand link, HttpContent content, CancellationToken cancellationToken, Func<Task> cb, Func<Exception, Task> errorCb = null);
        CancellationToken CreateCancellationToken(TimeSpan cancelAfter);
    }
}
