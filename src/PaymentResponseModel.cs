/*
 * Carries the checked outcome of one provider return: the parsed query values, the received
 * checksum, and whether the payment counts as successful.
 */
namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    public class PaymentResponseModel
    {
        public string PaymentMethod { get; set; }
        public string Billcode { get; set; }
        public string TransactionId { get; set; }
        public bool Success { get; set; }
        public string CustMsisdn { get; set; }
        public string PaymentStatus { get; set; }
        public string ErrorCode { get; set; }
        public string Checksum { get; set; }
    }
}
