/*
 * Runs a Viettel Money payment in two requests. ProcessPayment saves the payment and returns a
 * signed checkout URL to redirect the customer to. PaymentCallback later reads the signed return
 * query, copies its fields onto the payment and saves the order as paid or failed.
 * CreateRedirectUrl stores the success and fail return URLs in payment metadata so that the
 * callback can send the customer on. When the return data lacks a bill code or error code, the
 * callback also runs QueryTransactionFromProvider, a server-side TRANS_INQUIRY POST whose JSON
 * reply can itself mark the payment and order paid or failed.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.ApiUtils.Authentication;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Identity.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment;
using GALREVAN.OrderService.Common;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.PaymentService.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using OrderPaymentExtensions = GALREVAN.OrderService.Business.OrderPaymentExtensions;
using PaymentProcessingResult = GALREVAN.PaymentService.Business.PaymentProcessingResult;

namespace GALREVAN.PaymentProviderService.ViettelMoney
{
	public partial class ViettelMoneyProvider : ViettelMoneyCallbackPaymentGateway
	{
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IPaymentProviderService _paymentProviderService;
        private readonly IPaymentService _paymentService;
        private readonly IPaymentTransactionControlRepository _paymentTransactionControlRepository;
        private readonly IOrderService _orderService;
        private readonly IOrderCalculator _orderCalculator;
        private readonly ILogger<ViettelMoneyProvider> _logger;
        /// <summary>
        /// Metadata keys shared between CreateRedirectUrl, which writes the return URLs and
        /// currency onto the payment, and PaymentCallback, which reads the return URLs back.
        /// </summary>
        private const string FailReturnUrlKey = "FailReturnUrl";
        private const string SuccessReturnUrlKey = "SuccessReturnUrl";
        private const string BillingCurrencyMetadataFieldName = "BillingCurrency";
        public ViettelMoneyProvider(
            IHttpContextAccessor contextAccessor,
            IPaymentProviderService paymentProviderService,
            IPaymentService paymentService,
            IPaymentTransactionControlRepository paymentTransactionControlRepository,
            IOrderService orderService,
            IOrderCalculator orderCalculator,
            ILogger<ViettelMoneyProvider> logger)
        {
            _contextAccessor = contextAccessor;
            _paymentProviderService = paymentProviderService;
            _paymentService = paymentService;
            _paymentTransactionControlRepository = paymentTransactionControlRepository;
            _orderService = orderService;
            _orderCalculator = orderCalculator;
            _logger = logger;
        }

        /// <summary>
        /// Process a new authorization (or sale)
        /// </summary>
        public override async Task<PaymentProcessingResult> ProcessPayment(IOrderGroup orderGroup, IPayment payment)
        {
            // The checkout path reads the client IP from this context, so a call with no request
            // in progress ends here before anything is saved.
            if (_contextAccessor.HttpContext == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("ProcessPaymentNullHttpContext");
            }

            if (payment == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentNotSpecified");
            }

            if (orderGroup.GetFirstForm(payment) == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentNotAssociatedOrderForm");
            }

            // A payment that is already marked successful is refused, so a repeated submit cannot
            // start a second checkout.
            if (payment.StatusEnumObj == PaymentStatusEnum.ProcessPaymentSuccess)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentAlreadyDone");
            }

            // A missing or non-GUID submitter falls back to the internal system user. Only an
            // empty value is overwritten; a non-empty non-GUID value stays on the payment but is
            // not used as the acting user.
            if (!Guid.TryParse(payment.SubmittedUserId, out var systemUserId))
            {
                systemUserId = Constants.UserConstants.InternalSystemUserId;
                if (string.IsNullOrEmpty(payment.SubmittedUserId))
                {
                    payment.SubmittedUserId = systemUserId.ToString();
                }
            }

            var requestUser = RequestUserUtils.CreateRequestUser(orderGroup.ApplicationId, systemUserId);
            // The payment is persisted before any gateway work, and the order is then reloaded so
            // that the rest of the flow sees the stored state, including this payment.
            await _orderService.SaveOrderPaymentsAsync(orderGroup.ApplicationId, payment.OrderId, payment.OrderFormId, new[] { payment }, requestUser);
            orderGroup = await _orderService.FindAsync(orderGroup.ApplicationId, orderGroup.Id);

            // Capture transactions take the capture path, which is called without awaiting; every
            // other transaction type goes through the redirect checkout.
            if (payment.TransactionTypeObj == TransactionTypeEnum.Capture)
            {
                return ProcessPaymentCapture(orderGroup, payment);
            }

            return await ProcessPaymentCheckout(orderGroup, payment);
        }

        /// <summary>
        /// Process the response from Viettel as a payment method
        /// </summary>
        public override async Task<PaymentProcessingResult> PaymentCallback(IOrderGroup orderGroup, IPayment payment)
        {
            if (_contextAccessor.HttpContext == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("ProcessPaymentNullHttpContext");
            }

            if (payment == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentNotSpecified");
            }

            var httpContext = _contextAccessor.HttpContext;
            // The provider record is looked up by the payment's method id, so the callback
            // verifies with the same access code and hash key that signed the checkout request.
            var paymentProvider = await GetConfigurationFromPayment(payment);
            var configuration = ViettelMoneyConfiguration.CreateInstance(paymentProvider);
            var viettelMoneyLibrary = new ViettelMoneyLibrary();
            // The return data comes from the query string of the current request. It counts as
            // successful only when its check_sum matches the configured access code and hash key.
            var response = viettelMoneyLibrary.GetFullResponseData(httpContext.Request.Query, configuration.ACCESS_CODE, configuration.HASH_KEY);
            // Each field is copied only when the gateway sent a non-blank value, so a partial
            // return query never erases data already on the payment.
            if (!string.IsNullOrWhiteSpace(response.Billcode))
                payment.InvoiceNumber = response.Billcode;

            if (!string.IsNullOrWhiteSpace(response.TransactionId))
                payment.TransactionId = response.TransactionId;

            if (!string.IsNullOrWhiteSpace(response.CustMsisdn))
                payment.SetMetadataValue("CustMsisdn", response.CustMsisdn);

            if (!string.IsNullOrWhiteSpace(response.PaymentStatus))
                payment.SetMetadataValue("PaymentStatus", response.PaymentStatus);

            if (!string.IsNullOrWhiteSpace(response.Checksum))
                payment.SetMetadataValue("CheckSum", response.Checksum);

            if (!string.IsNullOrWhiteSpace(response.ErrorCode)) {
               
                payment.PaymentDescriptionStatus = Helpers.TransformViettelErrorCode(response.ErrorCode);
            }

            // Cố tình truy vấn lần nữa lấy thông tin transaction vì Viettel money gọi API trả về error_code rỗng, 
            if (string.IsNullOrWhiteSpace(response.Billcode) || string.IsNullOrWhiteSpace(response.ErrorCode))
            {
                // Any exception from the status query is discarded, and the callback goes on with
                // whatever the return data alone provides.
                try
                {
                    await QueryTransactionFromProvider(orderGroup, payment);
                }
                catch (Exception) { }
            }

            // The description set from the error code above, or by the status query, wins; the
            // error code is mapped here only if neither produced one.
            if (string.IsNullOrEmpty(payment.PaymentDescriptionStatus))
            {
                payment.PaymentDescriptionStatus = Helpers.TransformViettelErrorCode(response.ErrorCode);
            }

            // Success is decided by the return data, or by the status query when it has marked the
            // payment paid. The order is saved on both paths below.
            var isSuccessful = response.Success || payment.StatusEnumObj == PaymentStatusEnum.ProcessPaymentSuccess;
            // A success description set here replaces any error-code description set earlier.
            if (isSuccessful)
            {
                payment.PaymentDescriptionStatus = "Thanh toán thành công";
            }

            if (!isSuccessful)
            {
                // On failure the order goes back to InProgress, and the customer is sent to the
                // fail URL stored at checkout. That URL is null if no checkout metadata was
                // written.
                payment.StatusEnumObj = PaymentStatusEnum.ProcessPaymentFail;
                orderGroup.StatusEnumObj = OrderStatusEnum.InProgress;
                var requestUserFail = RequestUserUtils.CreateRequestUser(orderGroup.ApplicationId, Constants.UserConstants.InternalSystemUserId);
                await _orderService.SaveAsync(orderGroup.ApplicationId, orderGroup, true, requestUserFail);
                var failReturnUrl = payment.GetMetadataValue(FailReturnUrlKey);
                return PaymentProcessingResult.CreateUnsuccessfulResult("TransactionFailed", failReturnUrl);
            }

            // Both outcomes save the whole order group under the internal system user, not the
            // original submitter, so every status change made above is persisted.
            var requestUserSuccess = RequestUserUtils.CreateRequestUser(orderGroup.ApplicationId, Constants.UserConstants.InternalSystemUserId);
            await _orderService.SaveAsync(orderGroup.ApplicationId, orderGroup, true, requestUserSuccess);
            var successReturnUrl = payment.GetMetadataValue(SuccessReturnUrlKey);
            return PaymentProcessingResult.CreateSuccessfulResult("TransactionSuccess", successReturnUrl);
        }
       
        /// <summary>
        /// Loads the control record whose id GetTransactionControlId derives from the payment, the
        /// same id SaveTransactionControl writes under.
        /// </summary>
        public virtual async Task<OrderFormPaymentTransactionControlEntity> GetTransactionControl(IPayment payment)
        {
            var id = payment.GetTransactionControlId();
            return await _paymentTransactionControlRepository.FindAsync(payment.ApplicationId, id);
        }

        public virtual async Task<OrderFormPaymentTransactionControlEntity> SaveTransactionControl(IPayment payment)
        {
            // Snapshot of the payment's transaction id, amount and status at the time of the call;
            // later changes to the payment are not reflected until this is saved again.
            var transactionControl = new OrderFormPaymentTransactionControlEntity
            {
                Id = payment.GetTransactionControlId(),
                ApplicationId = payment.ApplicationId,
                OrderFormId = payment.OrderFormId,
                PaymentId = payment.PaymentId,
                TransactionId = payment.TransactionId,
                Amount = payment.Amount,
                StatusEnumObj = payment.StatusEnumObj
            };
            await _paymentTransactionControlRepository.SaveAsync(transactionControl);
            return transactionControl;
        }

        /// <summary>
        /// Process a sale
        /// </summary>
        private async Task<PaymentProcessingResult> ProcessPaymentCheckout(IOrderGroup orderGroup, IPayment payment)
        {
            // The IP is computed and passed to CreateRedirectUrl, but the request it builds does
            // not include it.
            var ipAddress = Helpers.GetIpAddress(_contextAccessor.HttpContext);
            var redirectUrl = await CreateRedirectUrl(orderGroup, payment, ipAddress);
            
            // Get system userId
            if (!Guid.TryParse(payment.SubmittedUserId, out var systemUserId))
            {
                systemUserId = Constants.UserConstants.InternalSystemUserId;
                if (string.IsNullOrEmpty(payment.SubmittedUserId))
                {
                    payment.SubmittedUserId = systemUserId.ToString();
                }
            }

            // The redirect URL is both embedded in the message and returned as the result's
            // redirect target.
            return PaymentProcessingResult.CreateSuccessfulResult("---viettelmoney-checkout is successful. Redirect end user to " + redirectUrl, redirectUrl);
        }
        private async Task<PaymentProviderEntity> GetConfigurationFromPayment(IPayment payment)
        {
            return await _paymentProviderService.FindAsync(payment.PaymentMethodId);
        }
        /// <summary>
        /// Builds the gateway request from the first order form only. With no form, no request
        /// data, amount or metadata is set; the status still becomes ProcessPaymentStart and a URL
        /// is built from the process URL and access code alone.
        /// </summary>
        private async Task<string> CreateRedirectUrl(IOrderGroup orderGroup, IPayment payment, string ipAddress)
        {
            var firstForm = orderGroup.OrderForms.FirstOrDefault();
            var paymentProvider = await GetConfigurationFromPayment(payment);
            var configuration = ViettelMoneyConfiguration.CreateInstance(paymentProvider);
            var viettelMoneyLibrary = new ViettelMoneyLibrary();
            if(firstForm != null) 
            {
                var id = firstForm.OrderNumber;
                // The total is truncated to a whole number before use, for example 150000.75
                // becomes "150000". The same string is signed, sent as trans_amount and parsed
                // back into payment.Amount.
                var formTotal = ((int)firstForm.Total).ToString();
                // The configured description template has its placeholders filled. The order
                // number stands in for name, orderId and orderNumber alike.
                var orderInfo = configuration.OrderInfo.Replace("{{name}}", id)
                                   .Replace("{{orderId}}", id)
                                   .Replace("{{orderNumber}}", id)
                                   .Replace("{{total}}", formTotal)
                                   .Replace("{{paymentId}}", payment.PaymentId.ToString())
                                   .Replace("{{invoiceNumber}}", payment.InvoiceNumber);
                orderInfo = Utils.RemoveVietnameseSign(orderInfo);
                // The same callback URL is sent as both return_url and cancel_url, so
                // PaymentCallback handles both completed and cancelled checkouts and tells them
                // apart from the returned data.
                var redirectUrl = BuildCallbackQuery(configuration.CallbackUrl, orderGroup, payment);
                var checkSum = Helpers.HmacSha1(configuration.HASH_KEY, configuration.ACCESS_CODE  + id + configuration.Command + configuration.MERCHANT_CODE + id + formTotal + configuration.Version);
                viettelMoneyLibrary.AddRequestData("billcode", id);
                viettelMoneyLibrary.AddRequestData("command", configuration.Command);
                viettelMoneyLibrary.AddRequestData("desc", orderInfo);
                viettelMoneyLibrary.AddRequestData("locale", configuration.Locale);
                viettelMoneyLibrary.AddRequestData("merchant_code", configuration.MERCHANT_CODE);
                viettelMoneyLibrary.AddRequestData("order_id", id);
                viettelMoneyLibrary.AddRequestData("return_url", redirectUrl);
                viettelMoneyLibrary.AddRequestData("cancel_url", redirectUrl);
                viettelMoneyLibrary.AddRequestData("trans_amount", formTotal);
                viettelMoneyLibrary.AddRequestData("version", configuration.Version);
                viettelMoneyLibrary.AddRequestData("check_sum", checkSum);
                payment.Amount = decimal.Parse(formTotal);
                payment.PaymentMethodId = paymentProvider.Id;
                payment.PaymentMethodName = paymentProvider.Name;
                payment.CustomerId = orderGroup.CustomerId;
                payment.CustomerName = orderGroup.CustomerName;
                
                // SetMetadataValue is called on a list that may not exist yet, so an empty one is
                // created first.
                if (payment.MetadataContentObjs == null)
                {
                    payment.MetadataContentObjs = new List<MetadataValue>();
                }
                payment.SetMetadataValue("OrderNumber", id);
                payment.SetMetadataValue("Billcode", id);
                payment.SetMetadataValue("Command", configuration.Command);
                payment.SetMetadataValue("Desc", orderInfo);
                payment.SetMetadataValue("Locale", configuration.Locale);
                payment.SetMetadataValue("Version", configuration.Version);
                payment.SetMetadataValue("MerchantCode", configuration.MERCHANT_CODE);
                payment.SetMetadataValue(BillingCurrencyMetadataFieldName, orderGroup.BillingCurrency);
                // The success and fail URLs get the same callback query as the return URL, and
                // PaymentCallback reads them back to build its result.
                payment.SetMetadataValue(SuccessReturnUrlKey, BuildCallbackQuery(configuration.SuccessReturnUrl, orderGroup, payment));
                payment.SetMetadataValue(FailReturnUrlKey, BuildCallbackQuery(configuration.FailReturnUrl, orderGroup, payment));
            }
            
            payment.StatusEnumObj = PaymentStatusEnum.ProcessPaymentStart;
            return viettelMoneyLibrary.CreateRequestUrl(configuration.VietelMoneyProcessUrl, configuration.ACCESS_CODE);
        }
        /// <summary>
        /// Query transaction info from provider
        /// </summary>
        /// <returns>Result from provider</returns>
        public virtual async Task<string> QueryTransactionFromProvider(IOrderGroup orderGroup, IPayment payment)
        {
            // Null input returns null instead of throwing, and PaymentCallback then continues with
            // the return data alone.
            if (payment == null || orderGroup == null)
            {
                return null;
            }
            var paymentProvider = await GetConfigurationFromPayment(payment);
            if(paymentProvider == null)
            {
                throw new ArgumentException("PaymentProviderNotFound");
            }
            var configuration = ViettelMoneyConfiguration.CreateInstance(paymentProvider);
            // The command and version are fixed here, not taken from configuration, and both go
            // into the check_sum.
            var cmd = "TRANS_INQUIRY";
            var version = "2.0";
            var url = configuration.GetTransactionUrl;
            // This relies on the enum's ordering: any status that orders below
            // ProcessPaymentSuccess is queried, while a paid or later status returns null without
            // contacting the gateway.
            if (payment.StatusEnumObj < PaymentStatusEnum.ProcessPaymentSuccess) // if the payment is not success
            {
                // The signing values are read straight from the provider record's metadata rather
                // than from the configuration instance built above.
                var paymentProviderSql = await _paymentProviderService.FindAsync(payment.PaymentMethodId); // Load config from db
                var ACCESS_CODE = paymentProviderSql.GetMetadataValue("ACCESS_CODE");
                var HASH_KEY = paymentProviderSql.GetMetadataValue("HASH_KEY");
                var MERCHANT_CODE = paymentProviderSql.GetMetadataValue("MERCHANT_CODE");
                // The inquiry signs ACCESS_CODE, cmd, MERCHANT_CODE, order number and version
                // concatenated in that order with HASH_KEY, matching the fields sent in the form
                // body.
                var parameters = new Dictionary<string, string>
                {
                    { "cmd", cmd },
                    { "merchant_code", MERCHANT_CODE },
                    { "order_id", orderGroup.OrderNumber },
                    { "version", version },
                    { "check_sum", Helpers.HmacSha1(HASH_KEY,ACCESS_CODE + cmd + MERCHANT_CODE + orderGroup?.OrderNumber + version) }
                };
                using var httpClient = new HttpClient();
                using var requestHttp = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new FormUrlEncodedContent(parameters)
                };
                _logger.LogInformation("QueryTransViettel with OrderNumber " + orderGroup.OrderNumber + " starting");
                // A new HttpClient is created and disposed for each inquiry.
                using var response = await httpClient.SendAsync(requestHttp);
                string responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogInformation("QueryTransViettel with OrderNumber " + orderGroup.OrderNumber + " receive data: " + responseContent);
                if (responseContent != null)
                {
                    var result = JsonConvert.DeserializeObject<ViettelMoneyTransactionControlResponseModel>(responseContent);
                    if(result != null)
                    {
                        // The reply is applied only when it names this order's number, so a reply
                        // for another order leaves the payment and order unchanged.
                        if (result.Order_id == orderGroup?.OrderNumber)
                        {
                            // An empty transaction id or "0" is not copied, so an id already on
                            // the payment is kept.
                            if(!string.IsNullOrEmpty(result.Vt_transaction_id) && result.Vt_transaction_id != "0")
                            {
                                payment.TransactionId = result.Vt_transaction_id;
                            }
                            payment.SetMetadataValue("PaymentStatus", result.Payment_status);
                            payment.SetMetadataValue("CheckSum", result.Check_sum);
                            // The payment is marked paid only when both the payment status and the
                            // error code match these exact strings. Any other combination,
                            // including missing fields, marks it failed and sets the order back to
                            // InProgress.
                            if (result.Payment_status == "1" && result.Error_code == "00")
                            {
                                payment.StatusEnumObj = PaymentStatusEnum.ProcessPaymentSuccess;
                                payment.SubmittedTime = DateTime.UtcNow;
                                orderGroup.StatusEnumObj = OrderStatusEnum.PartiallyShipped;
                                orderGroup.LastPaymentDate = DateTime.UtcNow;
                                payment.PaymentDescriptionStatus = "Thanh toán thành công";
                            }
                            else
                            {
                                payment.StatusEnumObj = PaymentStatusEnum.ProcessPaymentFail;
                                orderGroup.StatusEnumObj = OrderStatusEnum.InProgress;
                                payment.PaymentDescriptionStatus = Helpers.TransformViettelErrorCode(result.Error_code);
                            }
                        }
                    }
                    
                }
                _logger.LogInformation("QueryTransViettel with OrderNumber " + orderGroup.OrderNumber + " finished");

                // The raw response body is returned whether or not it matched this order; the
                // caller in PaymentCallback ignores it and uses the changes made to the payment
                // and order.
                return responseContent;
            }

            return null;
        }
    }
}
