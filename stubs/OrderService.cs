// Stand-in for the GALREVAN order service: its entities, the services the provider calls, and
// in-memory implementations of them for the example host and the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity.Common;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.OrderService.Entities.Enums
{
    public enum PaymentStatusEnum { ProcessPaymentStart, ProcessPaymentFail, ProcessPaymentSuccess }

    public enum OrderStatusEnum { InProgress, PartiallyShipped }

    public enum TransactionTypeEnum { Sale, Capture }
}

namespace GALREVAN.OrderService.Entities.Interfaces
{
    public interface IOrderGroup
    {
        Guid Id { get; set; }
        Guid ApplicationId { get; set; }
        string OrderNumber { get; set; }
        IList<IOrderForm> OrderForms { get; set; }
        Guid CustomerId { get; set; }
        string CustomerName { get; set; }
        string BillingCurrency { get; set; }
        OrderStatusEnum StatusEnumObj { get; set; }
        DateTime? LastPaymentDate { get; set; }
    }

    public interface IOrderForm
    {
        Guid OrderFormId { get; set; }
        string OrderNumber { get; set; }
        decimal Total { get; set; }
        IList<IPayment> Payments { get; set; }
    }

    public interface IPayment : IHasMetadata
    {
        Guid PaymentId { get; set; }
        Guid ApplicationId { get; set; }
        Guid OrderId { get; set; }
        Guid OrderFormId { get; set; }
        Guid PaymentMethodId { get; set; }
        string PaymentMethodName { get; set; }
        Guid CustomerId { get; set; }
        string CustomerName { get; set; }
        string SubmittedUserId { get; set; }
        DateTime? SubmittedTime { get; set; }
        string InvoiceNumber { get; set; }
        string TransactionId { get; set; }
        string PaymentDescriptionStatus { get; set; }
        PaymentStatusEnum StatusEnumObj { get; set; }
        TransactionTypeEnum TransactionTypeObj { get; set; }
        decimal Amount { get; set; }
    }
}

namespace GALREVAN.OrderService.Entities
{
    public class OrderGroupEntity : IOrderGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ApplicationId { get; set; }
        public string OrderNumber { get; set; }
        public IList<IOrderForm> OrderForms { get; set; } = new List<IOrderForm>();
        public Guid CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string BillingCurrency { get; set; }
        public OrderStatusEnum StatusEnumObj { get; set; }
        public DateTime? LastPaymentDate { get; set; }
    }

    public class OrderFormEntity : IOrderForm
    {
        public Guid OrderFormId { get; set; } = Guid.NewGuid();
        public string OrderNumber { get; set; }
        public decimal Total { get; set; }
        public IList<IPayment> Payments { get; set; } = new List<IPayment>();
    }

    public class OrderFormPaymentEntity : IPayment
    {
        public Guid PaymentId { get; set; } = Guid.NewGuid();
        public Guid ApplicationId { get; set; }
        public Guid OrderId { get; set; }
        public Guid OrderFormId { get; set; }
        public Guid PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; }
        public Guid CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string SubmittedUserId { get; set; }
        public DateTime? SubmittedTime { get; set; }
        public string InvoiceNumber { get; set; }
        public string TransactionId { get; set; }
        public string PaymentDescriptionStatus { get; set; }
        public PaymentStatusEnum StatusEnumObj { get; set; }
        public TransactionTypeEnum TransactionTypeObj { get; set; }
        public decimal Amount { get; set; }
        public List<MetadataValue> MetadataContentObjs { get; set; } = new List<MetadataValue>();
    }

    public class PaymentProviderEntity : IHasMetadata
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<MetadataValue> MetadataContentObjs { get; set; } = new List<MetadataValue>();
    }

    public class OrderFormPaymentTransactionControlEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid OrderFormId { get; set; }
        public Guid PaymentId { get; set; }
        public string TransactionId { get; set; }
        public decimal Amount { get; set; }
        public PaymentStatusEnum StatusEnumObj { get; set; }
    }
}

namespace GALREVAN.OrderService.Business
{
    public static class OrderPaymentExtensions
    {
        public static IOrderForm GetFirstForm(this IOrderGroup orderGroup, IPayment payment)
        {
            return orderGroup.OrderForms.FirstOrDefault(form => form.OrderFormId == payment.OrderFormId);
        }

        public static Guid GetTransactionControlId(this IPayment payment)
        {
            return payment.PaymentId;
        }
    }

    public interface IOrderCalculator
    {
    }

    public interface IOrderService
    {
        Task SaveOrderPaymentsAsync(Guid applicationId, Guid orderId, Guid orderFormId, IEnumerable<IPayment> payments, RequestUser requestUser);
        Task<IOrderGroup> FindAsync(Guid applicationId, Guid id);
        Task SaveAsync(Guid applicationId, IOrderGroup orderGroup, bool savePayments, RequestUser requestUser);
    }

    public class InMemoryOrderService : IOrderService
    {
        private readonly ConcurrentDictionary<Guid, IOrderGroup> _orders = new ConcurrentDictionary<Guid, IOrderGroup>();

        public Task SaveOrderPaymentsAsync(Guid applicationId, Guid orderId, Guid orderFormId, IEnumerable<IPayment> payments, RequestUser requestUser)
        {
            var form = _orders[orderId].OrderForms.First(f => f.OrderFormId == orderFormId);
            foreach (var payment in payments)
            {
                form.Payments.Remove(form.Payments.FirstOrDefault(p => p.PaymentId == payment.PaymentId));
                form.Payments.Add(payment);
            }
            return Task.CompletedTask;
        }

        public Task<IOrderGroup> FindAsync(Guid applicationId, Guid id)
        {
            return Task.FromResult(_orders.TryGetValue(id, out var order) && order.ApplicationId == applicationId ? order : null);
        }

        public IOrderGroup FindByOrderNumber(string orderNumber)
        {
            return _orders.Values.FirstOrDefault(order => order.OrderNumber == orderNumber);
        }

        public virtual Task SaveAsync(Guid applicationId, IOrderGroup orderGroup, bool savePayments, RequestUser requestUser)
        {
            _orders[orderGroup.Id] = orderGroup;
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.OrderService.Business.Payment
{
    public interface IPaymentTransactionControlRepository
    {
        Task<OrderFormPaymentTransactionControlEntity> FindAsync(Guid applicationId, Guid id);
        Task SaveAsync(OrderFormPaymentTransactionControlEntity entity);
    }

    public class InMemoryPaymentTransactionControlRepository : IPaymentTransactionControlRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), OrderFormPaymentTransactionControlEntity> _controls = new ConcurrentDictionary<(Guid, Guid), OrderFormPaymentTransactionControlEntity>();

        public Task<OrderFormPaymentTransactionControlEntity> FindAsync(Guid applicationId, Guid id)
        {
            return Task.FromResult(_controls.GetValueOrDefault((applicationId, id)));
        }

        public Task SaveAsync(OrderFormPaymentTransactionControlEntity entity)
        {
            _controls[(entity.ApplicationId, entity.Id)] = entity;
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.OrderService.Common
{
    public static class Helpers
    {
        public static string GetIpAddress(HttpContext context)
        {
            var forwardedFor = context.Request.Headers["X-Forwarded-For"].ToString();
            if (!string.IsNullOrWhiteSpace(forwardedFor))
            {
                return forwardedFor.Split(',')[0].Trim();
            }
            return context.Connection.RemoteIpAddress?.ToString();
        }

        public static string HmacSha1(string key, string data)
        {
            return Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data)));
        }

        public static string TransformViettelErrorCode(string code)
        {
            return code == "00" ? "Giao dịch thành công" : $"Giao dịch không thành công (mã lỗi: {code})";
        }
    }
}
