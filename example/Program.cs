// Example host: does the order service's part for ViettelMoneyProvider and no more. It creates
// the provider with the in-memory stand-ins from stubs/ and starts the Viettel gateway stand-in.
using System;
using System.Linq;
using System.Text.Json.Serialization;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.PaymentProviderService.ViettelMoney;
using GALREVAN.PaymentService.Business;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

// Each order and payment the endpoints create is stamped with this ApplicationId, and the callback
// route compares against it. GetValue gives Guid.Empty when the key is absent.
var builder = WebApplication.CreateBuilder(args);
var applicationId = builder.Configuration.GetValue<Guid>("ApplicationId");
var settings = builder.Configuration.GetSection("ViettelMoney");
// Each child of the ViettelMoney:Metadata section becomes one name/value pair on the provider
// record. Keys such as GetTransactionUrl must therefore be configured there, because the gateway
// below is started from that value.
var provider = new PaymentProviderEntity
{
    Id = settings.GetValue<Guid>("Id"),
    Name = settings["Name"],
    MetadataContentObjs = settings.GetSection("Metadata").GetChildren().Select(m => new MetadataValue { Name = m.Key, Value = m.Value }).ToList()
};
// The same instances are also registered as singletons below. The provider and the endpoints
// therefore share one store, and FindPayment can call FindByOrderNumber, which is on the class
// rather than on IOrderService.
var paymentProviders = new InMemoryPaymentProviderService();
paymentProviders.Save(provider);
var orders = new InMemoryOrderService();

// Enums are read and written as names, so a request sends "Sale" or "Capture" and responses show
// status names instead of numbers.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IOrderService>(orders);
builder.Services.AddSingleton<IPaymentProviderService>(paymentProviders);
builder.Services.AddSingleton<IPaymentTransactionControlRepository, InMemoryPaymentTransactionControlRepository>();
// These two services resolve to null. They are registered only so that the container can build
// ViettelMoneyProvider.
builder.Services.AddSingleton<IPaymentService>(_ => null);
builder.Services.AddSingleton<IOrderCalculator>(_ => null);
// Scoped, so each request gets its own provider instance.
builder.Services.AddScoped<ViettelMoneyProvider>();

// The gateway binds to the scheme, host and port of GetTransactionUrl, so that URL must name an
// address this process can listen on. `using` closes it once app.Run returns.
using var gateway = new ViettelMoneyGatewayStandIn(provider.GetMetadataValue(ViettelMoneyConstants.GetTransactionUrl));
gateway.Start();

var app = builder.Build();

(IOrderGroup, IPayment) FindPayment(string orderNumber, Guid paymentId)
{
    // Order numbers are not unique keys here; with duplicates, the first stored order that matches
    // wins.
    var order = orders.FindByOrderNumber(orderNumber);
    // All of the order's forms are searched for the payment. An unknown order number gives (null,
    // null).
    return (order, order?.OrderForms.SelectMany(form => form.Payments).FirstOrDefault(payment => payment.PaymentId == paymentId));
}

// Creates an order with a single form, saves it, and passes the order plus a new payment to
// ProcessPayment. The returned ids are the ones the other routes need.
app.MapPost("/order/v1/orders", async (NewOrder request, ViettelMoneyProvider viettelMoney) =>
{
    var form = new OrderFormEntity { OrderNumber = request.OrderNumber, Total = request.Total };
    var order = new OrderGroupEntity
    {
        ApplicationId = applicationId,
        OrderNumber = request.OrderNumber,
        CustomerName = request.CustomerName,
        BillingCurrency = request.BillingCurrency,
        OrderForms = { form }
    };
    // The order is saved before processing so that the lookups by order number in the later routes
    // can find it.
    await orders.SaveAsync(applicationId, order, true, null);
    // The payment is not added to form.Payments here. FindPayment in the later routes finds it
    // only once it is in that list.
    var payment = new OrderFormPaymentEntity
    {
        ApplicationId = applicationId,
        OrderId = order.Id,
        OrderFormId = form.OrderFormId,
        PaymentMethodId = provider.Id,
        TransactionTypeObj = request.TransactionType
    };
    var result = await viettelMoney.ProcessPayment(order, payment);
    return new { result.IsSuccessful, result.Message, result.RedirectUrl, applicationId, orderId = order.Id, paymentId = payment.PaymentId, paymentStatus = payment.StatusEnumObj };
});

// When the payment is missing, the check short-circuits before reading order, which may itself be
// null.
app.MapGet("/order/v1/orders/by-user/{ordernumber}/process-callback/{paymentid}/{appid}", async (string ordernumber, Guid paymentid, Guid appid, ViettelMoneyProvider viettelMoney) =>
{
    var (order, payment) = FindPayment(ordernumber, paymentid);
    if (payment == null || order.ApplicationId != appid)
    {
        return Results.NotFound();
    }
    var result = await viettelMoney.PaymentCallback(order, payment);
    return Results.Ok(new { result.IsSuccessful, result.Message, result.RedirectUrl, paymentStatus = payment.StatusEnumObj, payment.PaymentDescriptionStatus });
});

// Returns the gateway's raw answer together with the payment and order statuses as they stand
// after the query.
app.MapPost("/order/v1/orders/{ordernumber}/payments/{paymentid}/query-transaction", async (string ordernumber, Guid paymentid, ViettelMoneyProvider viettelMoney) =>
{
    var (order, payment) = FindPayment(ordernumber, paymentid);
    if (payment == null)
    {
        return Results.NotFound();
    }
    var gatewayAnswer = await viettelMoney.QueryTransactionFromProvider(order, payment);
    return Results.Ok(new { gatewayAnswer, paymentStatus = payment.StatusEnumObj, payment.PaymentDescriptionStatus, orderStatus = order.StatusEnumObj });
});

// Saves the transaction control record for a payment, and the GET route below reads it back.
app.MapPost("/order/v1/orders/{ordernumber}/payments/{paymentid}/transaction-control", async (string ordernumber, Guid paymentid, ViettelMoneyProvider viettelMoney) =>
{
    var (_, payment) = FindPayment(ordernumber, paymentid);
    return payment == null ? Results.NotFound() : Results.Ok(await viettelMoney.SaveTransactionControl(payment));
});

app.MapGet("/order/v1/orders/{ordernumber}/payments/{paymentid}/transaction-control", async (string ordernumber, Guid paymentid, ViettelMoneyProvider viettelMoney) =>
{
    var (_, payment) = FindPayment(ordernumber, paymentid);
    return payment == null ? Results.NotFound() : Results.Ok(await viettelMoney.GetTransactionControl(payment));
});

app.Run();

record NewOrder(string OrderNumber, decimal Total, string CustomerName, string BillingCurrency, TransactionTypeEnum TransactionType);
