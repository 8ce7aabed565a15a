/*
 * Wraps Xamarin.Forms MessagingCenter publishing so that a failure during sending is logged
 * instead of reaching the caller. The logger is taken once in the constructor, either from
 * DependencyService or from the ILogManager passed to Factory.
 */
using SyreRix.SharedKernel.Contracts;
using System;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class MessageService : IMessageService
    {
        private readonly IFileLogger _logger;

        public MessageService()
        {
            _logger = DependencyService.Get<ILogManager>()
                                       .GetLogger();
        }
        private MessageService(ILogManager logManager)
        {
            _logger = logManager.GetLogger();
        }
        public static MessageService Factory(ILogManager logManager)
        {
            return new MessageService(logManager);
        }

        public void Send<TSender>(TSender sender, string message) where TSender : class
        {
            try
            {
                // MessagingCenter calls subscribers within this call, so exceptions from their
                // handlers are caught below and not rethrown.
                MessagingCenter.Send(sender, message);
            }
            catch (Exception ex)
            {
                // Three Fatal entries record the sender type with the message name, then the
                // exception's message, then its stack trace.
                _logger.Fatal($"{typeof(TSender)}:MessagingCenter:Msg:{message}");
                _logger.Fatal($"{typeof(TSender)}:MessagingCenter:ExceptionMessage:" + ex?.Message);
                _logger.Fatal($"{typeof(TSender)}:MessagingCenter:ExceptionStackTrace:" + ex?.StackTrace);
            }
        }
    }
}
