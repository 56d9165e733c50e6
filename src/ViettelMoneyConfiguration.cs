/*
 * Builds the provider settings for one payment method from the metadata stored on its
 * PaymentProviderEntity, laying any non-empty metadata value over a built-in default. The
 * properties have protected setters, so CreateInstance is the only shown way to fill them. A
 * property whose metadata is missing keeps its initializer. The merchant and key values have no
 * initializer, so they stay null when their metadata is missing.
 */
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.OrderService.Entities;
using System;

namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    public class ViettelMoneyConfiguration
    {
        public Guid PaymentMethodId { get; protected set; }
        public string VietelMoneyProcessUrl { get; protected set; } = "https://sandbox.viettel.vn/PaymentGateway/payment";
        public string MERCHANT_CODE { get; protected set; }
        public string ACCESS_CODE { get; protected set; }
        public string HASH_KEY { get; protected set; }
        public string APP_KEY { get; protected set; }
        public string Command { get; protected set; } = "PAYMENT";
        public string Locale { get; protected set; } = "Vi";
        public string Version { get; protected set; } = "2.0";
        /// <summary>
        /// Default template whose {ordernumber}, {paymentid} and {appid} placeholders are filled by
        /// BuildCallbackQuery; it has no {formid}, so that substitution changes nothing here.
        /// </summary>
        public string CallbackUrl { get; protected set; } = "https://dev-api.shop.example/order/v1/orders/by-user/{ordernumber}/process-callback/{paymentid}/{appid}";
        public string GetTransactionUrl { get; protected set; } = "https://sandbox.viettel.vn/PaymentAPI/webresources/postData?";
        public string SuccessReturnUrl { get; protected set; }
        public string FailReturnUrl { get; protected set; }
        /// <summary>
        /// No initializer; CreateInstance always sets a template before metadata may replace it.
        /// </summary>
        public string OrderInfo { get; protected set; }

        public static ViettelMoneyConfiguration CreateInstance(PaymentProviderEntity provider)
        {
            // The payment method id comes straight from the provider's Id; OrderInfo starts as a
            // template with {{name}}, {{orderNumber}} and {{total}} tokens, which nothing in this
            // class replaces.
            var configuration = new ViettelMoneyConfiguration()
            {
                PaymentMethodId = provider.Id,
                OrderInfo = "{{name}} {{orderNumber}} {{total}}"
            };

            // Each metadata key is looked up twice, once to test and once to assign; a null or
            // empty value leaves the property at its current value, so an empty entry cannot clear
            // a default.
            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.MERCHANT_CODEParameter)))
            {
                configuration.MERCHANT_CODE = provider.GetMetadataValue(ViettelMoneyConstants.MERCHANT_CODEParameter);
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.ACCESS_CODEParameter)))
            {
                configuration.ACCESS_CODE = provider.GetMetadataValue(ViettelMoneyConstants.ACCESS_CODEParameter);
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.HASH_KEYParameter)))
            {
                configuration.HASH_KEY = provider.GetMetadataValue(ViettelMoneyConstants.HASH_KEYParameter);
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.APP_KEYParameter)))
            {
                configuration.APP_KEY = provider.GetMetadataValue(ViettelMoneyConstants.APP_KEYParameter);
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.PaymentUrlParameter)))
            {
                configuration.VietelMoneyProcessUrl = provider.GetMetadataValue(ViettelMoneyConstants.PaymentUrlParameter);
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.OrderInfoParameter)))
            {
                configuration.OrderInfo = provider.GetMetadataValue(ViettelMoneyConstants.OrderInfoParameter);
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.CallbackUrl)))
            {
                configuration.CallbackUrl = provider.GetMetadataValue(ViettelMoneyConstants.CallbackUrl);
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue(ViettelMoneyConstants.GetTransactionUrl)))
            {
                configuration.GetTransactionUrl = provider.GetMetadataValue(ViettelMoneyConstants.GetTransactionUrl);
            }

            // These two keys are literal strings rather than ViettelMoneyConstants entries, so
            // renaming either metadata key means editing it here as well.
            if (!string.IsNullOrEmpty(provider.GetMetadataValue("SuccessReturnUrl")))
            {
                configuration.SuccessReturnUrl = provider.GetMetadataValue("SuccessReturnUrl");
            }

            if (!string.IsNullOrEmpty(provider.GetMetadataValue("FailReturnUrl")))
            {
                configuration.FailReturnUrl = provider.GetMetadataValue("FailReturnUrl");
            }
            // Command, Locale and Version are not read from metadata and keep their initializers.
            return configuration;
        }
    }
}
