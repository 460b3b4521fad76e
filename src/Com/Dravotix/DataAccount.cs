/*
 * Holds the signed-in account and decides access to a product. Access is granted when the VIP
 * expiry time is still in the future, when HjUtil counts the product as a free scene, or when the
 * product is a key in the purchased JSON.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Com.Dravotix
{
    public class DataAccount : DataModel
    {
        public string accessToken;
        /// <summary>
        /// JSON object keyed by purchased product identifier. Only whether the key is present is
        /// checked, never its value.
        /// </summary>
        public JToken purchased;
        public DateTime vipExpiredAt;
        public string nickname;
        public string unionid;
        public string mobile;
        public string headimgurl;
        public bool IsVip() {
            if (vipExpiredAt == null || vipExpiredAt <= DateTime.Now) {
                return false;
            }
            return true;
        }
        public bool CanVisit(string productIdentifier) {
            if (IsVip()) {
                return true;
            }
            if (HjUtil.isFreeScene(productIdentifier)) {
                return true;
            }
            if (purchased != null) {
                if (purchased[productIdentifier] != null) {
                    return true;
                }
            }
            return false;
        }
    }
}
