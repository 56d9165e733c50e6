/*
 * Collects and checks the query parameters that the payment provider returns, and builds outgoing
 * request URLs from key/value pairs. Both sides keep their pairs in SortedLists ordered by
 * VtComparor, so request parameters come out in ordinal key order. GetFullResponseData fills the
 * response list and recomputes an HMAC-SHA1 over the returned values with the access code and hash
 * secret. It reports success only when the error code, the status and the checksum all match.
 */
using Microsoft.AspNetCore.Http;
using GALREVAN.OrderService.Common;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    public class ViettelMoneyLibrary
    {
        /// <summary>
        /// SortedList.Add throws on a duplicate key, so each instance can take a given key only
        /// once; use one instance for one request or one response.
        /// </summary>
        private readonly SortedList<string, string> _requestData = new SortedList<string, string>(new VtComparor());
        private readonly SortedList<string, string> _responseData = new SortedList<string, string>(new VtComparor());

        public PaymentResponseModel GetFullResponseData(IQueryCollection collection, string accessCode, string hashSecret)
        {
            // Only non-empty keys are stored, and AddResponseData also drops empty values, so an
            // absent parameter and an empty one both read back as string.Empty.
            foreach (var (key, value) in collection.ToList())
            {
                if (!string.IsNullOrEmpty(key))
                {
                    AddResponseData(key, value);
                }
            }

            var billCode = GetResponseData("billcode");
            var vt_transaction_id = GetResponseData("vt_transaction_id");
            var error_code = GetResponseData("error_code");
            var cust_msisdn = GetResponseData("cust_msisdn");
            var payment_status = GetResponseData("payment_status");
            var secureHash = GetResponseData("check_sum");
            const string paymentMethod = "ViettelMoney";
            // The return is signed like the checkout link: access code + the returned values in key order.
            var checkSum = Helpers.HmacSha1(hashSecret, accessCode + billCode + cust_msisdn + error_code + GetResponseData("merchant_code")
                + GetResponseData("order_id") + payment_status + GetResponseData("trans_amount") + vt_transaction_id);

            // Success needs error_code exactly "00", payment_status exactly "1", and check_sum
            // equal to the recomputed hash as a case-sensitive string; any mismatch returns the
            // same fields with Success false.
            if (error_code != "00" || payment_status != "1" || secureHash != checkSum)
            {
                return new PaymentResponseModel
                {
                    Success = false,
                    Billcode = billCode,
                    PaymentMethod = paymentMethod,
                    TransactionId = vt_transaction_id,
                    CustMsisdn = cust_msisdn,
                    ErrorCode = error_code,
                    PaymentStatus = payment_status,
                    Checksum = secureHash
                };
            }
            return new PaymentResponseModel
            {
                Success = true,
                Billcode = billCode,
                PaymentMethod = paymentMethod,
                TransactionId = vt_transaction_id,
                CustMsisdn = cust_msisdn,
                ErrorCode = error_code,
                PaymentStatus = payment_status,
                Checksum = secureHash
            };
        }

        public void AddRequestData(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                _requestData.Add(key, value);
            }
        }

        public void AddResponseData(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                _responseData.Add(key, value);
            }
        }

        public string GetResponseData(string key)
        {
            return !_responseData.TryGetValue(key, out var retValue) ? string.Empty : retValue;
        }

        public string CreateRequestUrl(string baseUrl, string hashSecret)
        {
            var data = new StringBuilder();

            // The filter repeats AddRequestData's empty check; each key and value is form-encoded,
            // so a space becomes "+".
            foreach (var (key, value) in _requestData.Where(kv => !string.IsNullOrEmpty(kv.Value)))
            {
                data.Append(WebUtility.UrlEncode(key) + "=" + WebUtility.UrlEncode(value) + "&");
            }

            var queryString = data.ToString();

            // Drops the trailing "&"; with no pairs the result is baseUrl followed by a bare "?".
            // For example, pairs b=2 and a=1 give baseUrl?a=1&b=2.
            if (queryString.Length > 0)
            {
                queryString = queryString.Remove(data.Length - 1, 1);
            }
            baseUrl += "?" + queryString;

            return baseUrl;
        }
    }
    public class VtComparor : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // Equal strings, including two nulls, compare as 0 and a null sorts first; otherwise
            // ordinal comparison orders by character code, so "Zeta" comes before "alpha" whatever
            // the culture.
            if (x == y) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            return CompareInfo.GetCompareInfo("en-US").Compare(x, y, CompareOptions.Ordinal);
        }
    }
}
