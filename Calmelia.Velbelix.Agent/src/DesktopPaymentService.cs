/*
 * Each payment entry point ignores its arguments and returns the same serialized failure,
 * {"ok":false,"status":"failed","error":{...}} with code payment_removed, built by one private
 * helper; no network call or state is involved.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class DesktopPaymentService
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public string GetPaymentPlansJson()
        {
            return Removed();
        }

        public string StartPaymentJson(string planId)
        {
            return Removed();
        }

        public string GetPaymentStatusJson(string orderId)
        {
            return Removed();
        }

        public string GetPaymentOrdersJson()
        {
            return Removed();
        }

        /// <summary>
        /// The message text is fixed, so callers should recognise this case by the error code
        /// payment_removed.
        /// </summary>
        private string Removed()
        {
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "ok", false },
                { "status", "failed" },
                {
                    "error",
                    new Dictionary<string, object>
                    {
                        { "code", "payment_removed" },
                        { "message", "桌面端不提供支付功能，请联系企业管理员配置账号与配额。" }
                    }
                }
            });
        }
    }
}
