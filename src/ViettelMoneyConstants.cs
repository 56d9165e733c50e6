/*
 * Names the metadata keys that ViettelMoneyConfiguration.CreateInstance reads from a provider
 * entity; each value is the key string itself, not a setting, and must match what is stored.
 */
namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    public class ViettelMoneyConstants
    {
        public const string MERCHANT_CODEParameter = "MERCHANT_CODE";
        public const string ACCESS_CODEParameter = "ACCESS_CODE";
        public const string HASH_KEYParameter = "HASH_KEY";
        public const string APP_KEYParameter = "APP_KEY";
        public const string PaymentUrlParameter = "ProcessUrl";
        public const string CallbackUrl = "CallbackUrl";
        public const string GetTransactionUrl = "GetTransactionUrl";
        public const string OrderInfoParameter = "OrderInfo";
    }
}
