using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using System;
using PaymentProcessingResult = GALREVAN.PaymentService.Business.PaymentProcessingResult;

namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    public partial class ViettelMoneyProvider
    {
        /// <summary>
        /// Complete a capture synchronously: ask the gateway for the transaction's status now and
        /// answer from what that leaves on the payment.
        /// </summary>
        private PaymentProcessingResult ProcessPaymentCapture(IOrderGroup orderGroup, IPayment payment)
        {
            try
            {
                QueryTransactionFromProvider(orderGroup, payment).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("TransactionFailed");
            }

            if (payment.StatusEnumObj == PaymentStatusEnum.ProcessPaymentSuccess)
            {
                return PaymentProcessingResult.CreateSuccessfulResult("TransactionSuccess");
            }
            return PaymentProcessingResult.CreateUnsuccessfulResult("TransactionFailed");
        }
    }
}
