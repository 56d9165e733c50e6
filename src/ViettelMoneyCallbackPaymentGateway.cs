/*
 * Turns a callback URL template into a concrete URL by putting the order's application id, order
 * number, first order form id and payment id in place of their placeholders.
 */
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.PaymentService.Business;

namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    public abstract class ViettelMoneyCallbackPaymentGateway : BaseCallbackPaymentGateway, ICallbackPaymentGateway, IPaymentGateway
    {
        protected override string BuildCallbackQuery(string callbackUrl, IOrderGroup orderGroup, IPayment payment)
        {
            var orderForm = orderGroup.GetFirstForm(payment);
            // A blank template yields an empty string rather than a URL.
            if (string.IsNullOrWhiteSpace(callbackUrl))
            {
                return string.Empty;
            }
            // Replace is case-sensitive and a missing placeholder is a no-op, so a token such as
            // "{ordernumber}" must appear exactly in lower case to be filled.
            return
                callbackUrl
                .Replace("{appid}", orderGroup.ApplicationId.ToString())
                .Replace("{ordernumber}", orderGroup.OrderNumber)
                .Replace("{formid}", orderForm.OrderFormId.ToString())
                .Replace("{paymentid}", payment.PaymentId.ToString());
        }
    }
}
