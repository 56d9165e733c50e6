using System;
using System.Linq;

namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    // This model corresponding for return data from api transaction when user do redirect (return/cancel url)
    public class ViettelTransactionInfoResponseModel
    {
        public string Merchant_code { get; set; }
        public string Order_id { get; set; }
        public string Error_code { get; set; }
        public string Vt_transaction_id { get; set; }
        public string Payment_status { get; set; }
        public string Version { get; set; }
        public string Check_sum { get; set; }
    }
}
