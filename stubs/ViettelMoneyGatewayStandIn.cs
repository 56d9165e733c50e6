// Stand-in for the Viettel Money gateway server: answers the TRANS_INQUIRY status query on a
// loopback URL. Every order is unpaid until a test's own call to MarkPaid says otherwise.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Stubs
{
    public class ViettelMoneyGatewayStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _paidTransactionIds = new ConcurrentDictionary<string, string>();

        /// <param name="url">Any URL on the address to listen on, such as the configured GetTransactionUrl.</param>
        public ViettelMoneyGatewayStandIn(string url)
        {
            _listener.Prefixes.Add(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(ListenAsync);
        }

        public void MarkPaid(string orderId, string transactionId)
        {
            _paidTransactionIds[orderId] = transactionId;
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream);
            var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            if (context.Request.HttpMethod != "POST" || form["cmd"] != "TRANS_INQUIRY")
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }

            var orderId = form["order_id"] ?? string.Empty;
            var paid = _paidTransactionIds.TryGetValue(orderId, out var transactionId);
            var answer = JsonConvert.SerializeObject(new
            {
                merchant_code = form["merchant_code"],
                order_id = orderId,
                error_code = paid ? "00" : "01",
                vt_transaction_id = paid ? transactionId : "0",
                payment_status = paid ? "1" : "0",
                version = form["version"],
                check_sum = string.Empty
            });
            context.Response.ContentType = "application/json";
            context.Response.Close(Encoding.UTF8.GetBytes(answer), false);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
