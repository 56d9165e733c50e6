// Stand-in for the GALREVAN payment service: the gateway base types the provider derives from,
// its result type, and an in-memory store of payment provider records.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.PaymentService.Business
{
    public class PaymentProcessingResult
    {
        public bool IsSuccessful { get; private set; }
        public string Message { get; private set; }
        public string RedirectUrl { get; private set; }

        public static PaymentProcessingResult CreateSuccessfulResult(string message, string redirectUrl = null)
        {
            return new PaymentProcessingResult { IsSuccessful = true, Message = message, RedirectUrl = redirectUrl };
        }

        public static PaymentProcessingResult CreateUnsuccessfulResult(string message, string redirectUrl = null)
        {
            return new PaymentProcessingResult { IsSuccessful = false, Message = message, RedirectUrl = redirectUrl };
        }
    }

    public interface IPaymentGateway
    {
        Task<PaymentProcessingResult> ProcessPayment(IOrderGroup orderGroup, IPayment payment);
    }

    public interface ICallbackPaymentGateway : IPaymentGateway
    {
        Task<PaymentProcessingResult> PaymentCallback(IOrderGroup orderGroup, IPayment payment);
    }

    public abstract class BaseCallbackPaymentGateway : ICallbackPaymentGateway
    {
        public abstract Task<PaymentProcessingResult> ProcessPayment(IOrderGroup orderGroup, IPayment payment);

        public abstract Task<PaymentProcessingResult> PaymentCallback(IOrderGroup orderGroup, IPayment payment);

        protected abstract string BuildCallbackQuery(string callbackUrl, IOrderGroup orderGroup, IPayment payment);
    }

    public interface IPaymentService
    {
    }

    public interface IPaymentProviderService
    {
        Task<PaymentProviderEntity> FindAsync(Guid id);
    }

    public class InMemoryPaymentProviderService : IPaymentProviderService
    {
        private readonly ConcurrentDictionary<Guid, PaymentProviderEntity> _providers = new ConcurrentDictionary<Guid, PaymentProviderEntity>();

        public void Save(PaymentProviderEntity provider)
        {
            _providers[provider.Id] = provider;
        }

        public Task<PaymentProviderEntity> FindAsync(Guid id)
        {
            return Task.FromResult(_providers.GetValueOrDefault(id));
        }
    }
}
