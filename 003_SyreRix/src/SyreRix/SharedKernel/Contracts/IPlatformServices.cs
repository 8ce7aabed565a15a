/*
 * Declares services each platform implements: a push notification check, the HTTP handler for
 * clients, alert and yes/no dialogs, diagnostics sent through a sitemap command, image resizing by
 * size or by percentage, and the network carrier name.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;

namespace SyreRix.SharedKernel.Contracts
{
    public interface IDevice
    {
        Task<bool> HasPushNotifications();
    }

    public interface IHttpClientHandlerFactory
    {
        HttpClientHandler GetHttpClientHandler();
    }

    public interface IDialogService
    {
        void Show(string text);
        void Show(string title, string text);
        void YesNo(string title, string text, Func<Task> yesCallback);
    }

    public interface IDiagnostics
    {
        Task SendDiagnosticsAsync(SitemapCommand command, params object[] args);
    }

    public interface IImageResizer
    {
        byte[] ResizeImage(byte[] imageData, float width, float height);
        byte[] ResizeImage(byte[] imageData, float percentage);
    }

    public interface INetworkCarrier
    {
        string GetNetworkCarrier();
    }
}
