/*
 * xUnit tests drive ViettelMoneyProvider directly, without the web host. xUnit builds a new class
 * instance for every test, so each test gets its own provider, its own stores and its own
 * ViettelMoneyGatewayStandIn on a free loopback port. The provider record's GetTransactionUrl
 * points at that gateway. StoreOrder builds an order with one form and a payment that is never put
 * into the form, and CheckoutOrder also runs ProcessPayment on it. Gateway answers are steered
 * with MarkPaid, callback data is fed through the request query string with SetQuery, and
 * RecordingOrderService keeps each saved order with the status it had when saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Identity.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment;
using GALREVAN.OrderService.Common;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.PaymentProviderService.ViettelMoney;
using GALREVAN.PaymentService.Business;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace ViettelMoney.Tests
{
    public class ViettelMoneyProviderTests : IDisposable
    {
        /// <summary>
        /// These values are written into the provider metadata and then reused to recompute the
        /// expected check_sum values, so changing one changes those expectations too.
        /// </summary>
        private const string MerchantCode = "MERCHANT01";
        private const string AccessCode = "ACCESS01";
        private const string HashKey = "HASHKEY01";
        private const string ProcessUrl = "https://gateway.test/PaymentGateway/payment";
        /// <summary>
        /// Static, so every test in the class shares it. It is expected inside callback URLs and
        /// transaction control records.
        /// </summary>
        private static readonly Guid AppId = Guid.NewGuid();

        /// <summary>
        /// Records each save together with the order's status at that moment, which later changes
        /// to the same order object cannot overwrite.
        /// </summary>
        private readonly RecordingOrderService _orderService = new RecordingOrderService();
        /// <summary>
        /// ProcessPayment needs a current HttpContext; the guard test expects an unsuccessful
        /// result once this is set to null. SetQuery writes callback data into this context's
        /// request.
        /// </summary>
        private readonly HttpContextAccessor _contextAccessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
        private readonly ViettelMoneyGatewayStandIn _gateway;
        private readonly PaymentProviderEntity _provider;
        private readonly ViettelMoneyProvider _viettelMoney;

        public ViettelMoneyProviderTests()
        {
            // Binding to port 0 lets the system pick a free port. Stopping the listener releases
            // the port so the gateway can bind it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var getTransactionUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/PaymentAPI/webresources/postData";
            port.Stop();
            _gateway = new ViettelMoneyGatewayStandIn(getTransactionUrl);
            _gateway.Start();

            _provider = new PaymentProviderEntity { Id = Guid.NewGuid(), Name = "Viettel Money" };
            // The URL templates use single-brace placeholders ({ordernumber}, {paymentid},
            // {appid}, {formid}), while OrderInfo uses {{orderNumber}}. The first test shows each
            // one filled.
            foreach (var (name, value) in new Dictionary<string, string>
            {
                { "MERCHANT_CODE", MerchantCode },
                { "ACCESS_CODE", AccessCode },
                { "HASH_KEY", HashKey },
                { "ProcessUrl", ProcessUrl },
                { "OrderInfo", "Thanh toán đơn hàng {{orderNumber}}" },
                { "CallbackUrl", "https://shop.test/callback/{ordernumber}/{paymentid}/{appid}/{formid}" },
                { "GetTransactionUrl", getTransactionUrl },
                { "SuccessReturnUrl", "https://shop.test/success/{ordernumber}" },
                { "FailReturnUrl", "https://shop.test/fail/{ordernumber}" },
            })
            {
                _provider.SetMetadataValue(name, value);
            }
            var providers = new InMemoryPaymentProviderService();
            providers.Save(_provider);

            // Built by hand rather than through dependency injection, so the assertions can
            // inspect the same order service and provider record the provider uses.
            _viettelMoney = new ViettelMoneyProvider(_contextAccessor, providers, null, new InMemoryPaymentTransactionControlRepository(),
                _orderService, null, NullLogger<ViettelMoneyProvider>.Instance);
        }

        /// <summary>
        /// Closes the gateway's listener after each test, freeing its port.
        /// </summary>
        public void Dispose()
        {
            _gateway.Dispose();
        }

        [Fact]
        public async Task ProcessPayment_Sale_BuildsSignedCheckoutLink()
        {
            var (order, payment) = await StoreOrder("DH1001");

            var result = await _viettelMoney.ProcessPayment(order, payment);

            Assert.True(result.IsSuccessful);
            Assert.StartsWith(ProcessUrl + "?", result.RedirectUrl);
            var query = QueryHelpers.ParseQuery(new Uri(result.RedirectUrl).Query);
            Assert.Equal("DH1001", query["billcode"]);
            Assert.Equal("DH1001", query["order_id"]);
            // Worked example: the form Total of 150000.75 is sent as "150000", so the fractional
            // part is dropped.
            Assert.Equal("150000", query["trans_amount"]);
            Assert.Equal("PAYMENT", query["command"]);
            // The accented OrderInfo template comes back with {{orderNumber}} filled and its
            // diacritics removed.
            Assert.Equal("Thanh toan don hang DH1001", query["desc"]);
            // One URL is expected for both return_url and cancel_url, with the order number,
            // payment id, application id and form id filled into the template.
            var callbackUrl = $"https://shop.test/callback/DH1001/{payment.PaymentId}/{AppId}/{order.OrderForms[0].OrderFormId}";
            Assert.Equal(callbackUrl, query["return_url"]);
            Assert.Equal(callbackUrl, query["cancel_url"]);
            // HMAC-SHA1 keyed with the hash key, over the access code followed by billcode,
            // command, merchant code, order_id, trans_amount and the fixed "2.0", concatenated
            // with no separators.
            Assert.Equal(Helpers.HmacSha1(HashKey, AccessCode + "DH1001" + "PAYMENT" + MerchantCode + "DH1001" + "150000" + "2.0"), query["check_sum"]);
            // After checkout, the payment carries the truncated amount, the start status, and both
            // return URLs with the order number filled. The callback test later expects these URLs
            // as its redirects.
            Assert.Equal(150000m, payment.Amount);
            Assert.Equal(PaymentStatusEnum.ProcessPaymentStart, payment.StatusEnumObj);
            Assert.Equal("https://shop.test/success/DH1001", payment.GetMetadataValue("SuccessReturnUrl"));
            Assert.Equal("https://shop.test/fail/DH1001", payment.GetMetadataValue("FailReturnUrl"));
        }

        [Fact]
        public async Task ProcessPayment_WithoutCallbackUrlSetting_FillsTheDefaultCallbackUrl()
        {
            // Changing the shared provider record affects only this test, because every test
            // builds its own.
            _provider.MetadataContentObjs.RemoveAll(m => m.Name == "CallbackUrl");
            var (order, payment) = await StoreOrder("DH1002");

            var result = await _viettelMoney.ProcessPayment(order, payment);

            var query = QueryHelpers.ParseQuery(new Uri(result.RedirectUrl).Query);
            // The fallback is the same path the example host maps for callbacks. Unlike the
            // configured template, it has no form id segment.
            Assert.Equal($"https://dev-api.shop.example/order/v1/orders/by-user/DH1002/process-callback/{payment.PaymentId}/{AppId}", query["return_url"]);
        }

        [Fact]
        public async Task ProcessPayment_Guards_ReturnUnsuccessfulResults()
        {
            var (order, payment) = await StoreOrder("DH1003");

            AssertUnsuccessful("PaymentNotSpecified", await _viettelMoney.ProcessPayment(order, null));
            // A new payment entity has an empty OrderFormId, which matches none of the order's
            // forms.
            AssertUnsuccessful("PaymentNotAssociatedOrderForm", await _viettelMoney.ProcessPayment(order, new OrderFormPaymentEntity()));
            payment.StatusEnumObj = PaymentStatusEnum.ProcessPaymentSuccess;
            AssertUnsuccessful("PaymentAlreadyDone", await _viettelMoney.ProcessPayment(order, payment));
            _contextAccessor.HttpContext = null;
            // The payment is still marked as paid here. This expectation therefore holds only if
            // the missing-context check comes before the already-paid check.
            AssertUnsuccessful("ProcessPaymentNullHttpContext", await _viettelMoney.ProcessPayment(order, payment));
        }

        [Fact]
        public async Task ProcessPayment_Capture_AsksTheGatewayNow()
        {
            var (order, payment) = await StoreOrder("DH1004", TransactionTypeEnum.Capture);
            // A capture asks the gateway during ProcessPayment, so MarkPaid must come first. The
            // key is the order number, because the provider sends it as order_id.
            _gateway.MarkPaid("DH1004", "VT1004");
            var result = await _viettelMoney.ProcessPayment(order, payment);
            Assert.True(result.IsSuccessful);
            Assert.Equal("TransactionSuccess", result.Message);
            Assert.Equal(PaymentStatusEnum.ProcessPaymentSuccess, payment.StatusEnumObj);

            (order, payment) = await StoreOrder("DH1005", TransactionTypeEnum.Capture);
            // The gateway answers an unmarked order with error_code "01", which leaves the payment
            // failed.
            AssertUnsuccessful("TransactionFailed", await _viettelMoney.ProcessPayment(order, payment));
            Assert.Equal(PaymentStatusEnum.ProcessPaymentFail, payment.StatusEnumObj);

            // A query that throws (here: no such provider) still gives a result.
            (order, payment) = await StoreOrder("DH1006", TransactionTypeEnum.Capture);
            // A random PaymentMethodId matches no stored provider record.
            payment.PaymentMethodId = Guid.NewGuid();
            AssertUnsuccessful("TransactionFailed", await _viettelMoney.ProcessPayment(order, payment));
        }

        [Fact]
        public async Task PaymentCallback_AppliesTheReturnData()
        {
            // A success return without a matching check_sum is refused.
            var (order, payment) = await CheckoutOrder("DH2001");
            var returnData = "?billcode=DH2001&error_code=00&payment_status=1&vt_transaction_id=VT2001&cust_msisdn=0987654321&merchant_code=" + MerchantCode + "&order_id=DH2001&trans_amount=150000";
            SetQuery(returnData);
            // The return reports success with error_code 00, but without a check_sum it must still
            // be refused.
            AssertUnsuccessful("TransactionFailed", await _viettelMoney.PaymentCallback(order, payment));

            // The access code is followed by the return values in alphabetical order of their
            // keys, from billcode to vt_transaction_id.
            var checkSum = Helpers.HmacSha1(HashKey, AccessCode + "DH2001" + "0987654321" + "00" + MerchantCode + "DH2001" + "1" + "150000" + "VT2001");
            // Base64 output may contain '+', '/' and '='. Escaping keeps a '+' from being read
            // back as a space.
            SetQuery(returnData + "&check_sum=" + Uri.EscapeDataString(checkSum));
            var result = await _viettelMoney.PaymentCallback(order, payment);
            Assert.True(result.IsSuccessful);
            Assert.Equal("https://shop.test/success/DH2001", result.RedirectUrl);
            // billcode becomes the invoice number, vt_transaction_id the transaction id, and
            // cust_msisdn a CustMsisdn metadata value.
            Assert.Equal("DH2001", payment.InvoiceNumber);
            Assert.Equal("VT2001", payment.TransactionId);
            Assert.Equal("0987654321", payment.GetMetadataValue("CustMsisdn"));

            (order, payment) = await CheckoutOrder("DH2002");
            // A failure return with error_code 22 and no check_sum is still expected to mark the
            // payment failed and redirect to the fail URL.
            SetQuery("?billcode=DH2002&error_code=22&payment_status=0");
            result = await _viettelMoney.PaymentCallback(order, payment);
            AssertUnsuccessful("TransactionFailed", result);
            Assert.Equal("https://shop.test/fail/DH2002", result.RedirectUrl);
            Assert.Equal(PaymentStatusEnum.ProcessPaymentFail, payment.StatusEnumObj);
            // Tuple equality compares the order by reference, since OrderGroupEntity does not
            // override Equals, and compares the status recorded at save time.
            Assert.Equal((order, OrderStatusEnum.InProgress), _orderService.Saved.Last());

            // An empty error_code makes the callback ask the gateway, whose answer decides.
            (order, payment) = await CheckoutOrder("DH2003");
            _gateway.MarkPaid("DH2003", "VT2003");
            // An empty error_code leaves the outcome to the gateway query, which MarkPaid above
            // makes succeed.
            SetQuery("?billcode=DH2003&error_code=");
            result = await _viettelMoney.PaymentCallback(order, payment);
            Assert.True(result.IsSuccessful);
            Assert.Equal(PaymentStatusEnum.ProcessPaymentSuccess, payment.StatusEnumObj);
            Assert.Equal("VT2003", payment.TransactionId);
            Assert.Equal((order, OrderStatusEnum.PartiallyShipped), _orderService.Saved.Last());
        }

        [Fact]
        public async Task QueryTransactionFromProvider_AppliesTheGatewayAnswer()
        {
            var (order, payment) = await StoreOrder("DH3001");
            // The method returns the gateway's raw JSON answer as a string.
            var answer = JObject.Parse(await _viettelMoney.QueryTransactionFromProvider(order, payment));
            Assert.Equal("DH3001", (string)answer["order_id"]);
            Assert.NotEqual("00", (string)answer["error_code"]);
            Assert.Equal(PaymentStatusEnum.ProcessPaymentFail, payment.StatusEnumObj);
            Assert.Equal(OrderStatusEnum.InProgress, order.StatusEnumObj);
            // With the unmarked gateway, the description is built from error_code "01".
            Assert.Equal(Helpers.TransformViettelErrorCode((string)answer["error_code"]), payment.PaymentDescriptionStatus);

            (order, payment) = await StoreOrder("DH3002");
            _gateway.MarkPaid("DH3002", "VT3002");
            await _viettelMoney.QueryTransactionFromProvider(order, payment);
            Assert.Equal(PaymentStatusEnum.ProcessPaymentSuccess, payment.StatusEnumObj);
            Assert.Equal("VT3002", payment.TransactionId);
            Assert.NotNull(payment.SubmittedTime);
            Assert.Equal(OrderStatusEnum.PartiallyShipped, order.StatusEnumObj);
            Assert.NotNull(order.LastPaymentDate);

            // A paid payment is not asked about again: the gateway is closed, and no error comes.
            _gateway.Dispose();
            Assert.Null(await _viettelMoney.QueryTransactionFromProvider(order, payment));
        }

        [Fact]
        public async Task SaveTransactionControl_IsReadBackByGetTransactionControl()
        {
            var (_, payment) = await CheckoutOrder("DH4001");
            // Set by hand so that the transaction id copied into the control record can be
            // checked.
            payment.TransactionId = "VT4001";

            await _viettelMoney.SaveTransactionControl(payment);
            var control = await _viettelMoney.GetTransactionControl(payment);

            // The control Id is the payment id (GetTransactionControlId). The repository keys
            // records by application id and this Id.
            Assert.Equal(payment.PaymentId, control.Id);
            Assert.Equal(AppId, control.ApplicationId);
            Assert.Equal(payment.OrderFormId, control.OrderFormId);
            Assert.Equal(payment.PaymentId, control.PaymentId);
            Assert.Equal("VT4001", control.TransactionId);
            // 150000 is the amount checkout left on the payment after dropping the .75.
            Assert.Equal(150000m, control.Amount);
            Assert.Equal(PaymentStatusEnum.ProcessPaymentStart, control.StatusEnumObj);
        }

        /// <summary>
        /// The order is saved through the recording service, so it counts as the first entry in
        /// Saved.
        /// </summary>
        private async Task<(IOrderGroup, IPayment)> StoreOrder(string orderNumber, TransactionTypeEnum transactionType = TransactionTypeEnum.Sale)
        {
            // The .75 makes any rounding of the amount visible in the assertions.
            var form = new OrderFormEntity { OrderNumber = orderNumber, Total = 150000.75m };
            var order = new OrderGroupEntity { ApplicationId = AppId, OrderNumber = orderNumber, OrderForms = { form } };
            await _orderService.SaveAsync(AppId, order, true, null);
            // PaymentMethodId points at the stored provider record, so the provider's lookup of
            // its settings succeeds.
            var payment = new OrderFormPaymentEntity
            {
                ApplicationId = AppId,
                OrderId = order.Id,
                OrderFormId = form.OrderFormId,
                PaymentMethodId = _provider.Id,
                TransactionTypeObj = transactionType
            };
            return (order, payment);
        }

        /// <summary>
        /// Checkout must succeed, so later steps start from a payment in the start status with its
        /// amount and return URLs set.
        /// </summary>
        private async Task<(IOrderGroup, IPayment)> CheckoutOrder(string orderNumber)
        {
            var (order, payment) = await StoreOrder(orderNumber);
            Assert.True((await _viettelMoney.ProcessPayment(order, payment)).IsSuccessful);
            return (order, payment);
        }

        private void SetQuery(string queryString)
        {
            // Replaces the whole query string on the shared request, dropping whatever an earlier
            // step set.
            _contextAccessor.HttpContext.Request.QueryString = new QueryString(queryString);
        }

        /// <summary>
        /// Checks both the flag and the message, because several guards all return unsuccessful
        /// results.
        /// </summary>
        private static void AssertUnsuccessful(string message, PaymentProcessingResult result)
        {
            Assert.False(result.IsSuccessful);
            Assert.Equal(message, result.Message);
        }

        private class RecordingOrderService : InMemoryOrderService
        {
            public readonly List<(IOrderGroup, OrderStatusEnum)> Saved = new List<(IOrderGroup, OrderStatusEnum)>();

            public override Task SaveAsync(Guid applicationId, IOrderGroup orderGroup, bool savePayments, RequestUser requestUser)
            {
                // The status is copied now, because the same order object keeps changing after
                // this call.
                Saved.Add((orderGroup, orderGroup.StatusEnumObj));
                return base.SaveAsync(applicationId, orderGroup, savePayments, requestUser);
            }
        }
    }
}
