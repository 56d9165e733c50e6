using System;
using System.Linq;

namespace GALREVAN.PaymentProviderService.ViettelMoney
{
    // This model corresponding for return data from api transaction when user do gateway(VD: api/query_tran)
    public class ViettelMoneyTransactionControlResponseModel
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
