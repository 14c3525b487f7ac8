/*
 * Rewrites the first host label of a URL so that it carries the suffix of a chosen datacenter and,
 * in one case, a content-acceleration suffix. The datacenter data is cached in a JObject, which is
 * filled either by SetInitJspGlobal or lazily from the API service's session lookup. From that
 * data a DCMap is built once, holding id-to-suffix tables and a regex that matches any existing
 * suffix. GetDcUrl then strips the old suffix and appends the new one. ClearData drops both caches
 * so that the next call rebuilds them.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ElviDor.Managers
{
    public class DCUriManager : IDCUriManager
    {
        private readonly ISeldedexAPIService seldedexAPIService;
        public DCUriManager(ISeldedexAPIService seldedexAPIManger)
        {
            seldedexAPIService = seldedexAPIManger;
        }
        private JObject initJspGlobal;
        private DCMap dcMap;
        private JObject InitJspGlobal
        {
            get
            {
                // The field is only assigned inside the callback, so if the callback has not run
                // when the lookup call returns, this getter returns null and GetDcUrl returns the
                // URL unchanged.
                if (initJspGlobal == null && seldedexAPIService != null)
                {
                    seldedexAPIService.GetUspBasedOnSessionID((uspDetail, exce) =>
                    {
                        if (uspDetail != null)
                        {
                            initJspGlobal = new JObject();
                            initJspGlobal["USER_DC_JSON"] = JArray.Parse(uspDetail.availableDatacenters);
                            initJspGlobal["CONTENT_ACCELERATION_JSON"] = JArray.Parse(uspDetail.availableCDNTypes);
                            initJspGlobal["USER_CDN_TYPE_ID"] = uspDetail.userCDNTypeId;
                            initJspGlobal["dcExtnExistedList"] = uspDetail.dcExtnExistedList;
                        }
                    });
                }

                return initJspGlobal;
            }
        }
        /// <summary>
        /// The parameter shadows the field, and the map is built only once; after that the cached
        /// map is returned.
        /// </summary>
        private DCMap GetDCMap(JObject initJspGlobal)
        {
            if (dcMap == null && initJspGlobal != null)
            {
                dcMap = new DCMap();
                JArray userDCJson = (JArray)initJspGlobal["USER_DC_JSON"];
                JArray availableCDNTypes = (JArray)initJspGlobal["CONTENT_ACCELERATION_JSON"];
                foreach (JToken item in userDCJson)
                {
                    dcMap.DcMapSuffix[(int)item["id"]] = (string)item["suffix"];
                }
                foreach (JToken item in availableCDNTypes)
                {
                    dcMap.CaMapSuffix[(int)item["id"]] = (string)item["suffix"];
                }

                // Builds an alternation from each datacenter suffix followed by an escaped dot,
                // plus each combined datacenter-and-acceleration suffix. For example, datacenter
                // suffixes "" and "eu" with acceleration suffix "ca" give "ca\.|eu\.|euca\.". The
                // empty suffix adds no bare entry of its own.
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < userDCJson.Count; i++)
                {
                    string dcSuffix = (string)userDCJson[i]["suffix"];
                    if (!string.IsNullOrEmpty(dcSuffix)) { stringBuilder.Append(dcSuffix).Append("\\.|"); }

                    for (int j = 0; j < availableCDNTypes.Count; j++)
                    {
                        string caSuffix = (string)availableCDNTypes[j]["suffix"];
                        stringBuilder.Append(dcSuffix).Append(caSuffix).Append(j == availableCDNTypes.Count - 1 && i == userDCJson.Count - 1 ? "\\." : "\\.|");
                    }
                }
                // TrimEnd removes the trailing bar that is left when the last inner loop adds
                // nothing, for example when there are no acceleration types.
                dcMap.DcRegEx = new Regex(stringBuilder.ToString().TrimEnd('|'), RegexOptions.IgnoreCase);
            }
            return dcMap;
        }
        /// <summary>
        /// Keeps the text up to and including the first dot. If that text contains any entry from
        /// the comma-separated list, the part from the first matching entry onward is cut down to
        /// the entry alone. For example, "hosteu1x." with entry "eu1" becomes "hosteu1", and the
        /// dot is dropped. Only the first matching entry is applied.
        /// </summary>
        private string DomainReplace(string returnUrl, JObject initJspGlobal)
        {
            string dcExtnExistedList = ((string)initJspGlobal["dcExtnExistedList"]) ?? string.Empty;
            int index = returnUrl.IndexOf(".");
            string returnVal = returnUrl.Substring(0, index + 1);
            if (!string.IsNullOrEmpty(dcExtnExistedList))
            {
                foreach (string dcExtn in dcExtnExistedList.Split(','))
                {
                    if (returnVal.Contains(dcExtn))
                    {
                        returnVal = returnVal.Replace(returnVal.Substring(returnVal.IndexOf(dcExtn)), dcExtn);
                        break;
                    }
                }
            }
            return returnVal;
        }
        public string GetDcUrl(int dcId, string cdnUrl)
        {
            // A dcId of zero, or an empty URL, means nothing needs rewriting, and the input is
            // returned as it is.
            if (dcId == 0 || string.IsNullOrEmpty(cdnUrl))
            {
                return cdnUrl;
            }
            JObject initJspGlobal = InitJspGlobal;
            DCMap dcMap = this.dcMap ?? GetDCMap(initJspGlobal);
            if (dcMap == null || dcMap.DcMapSuffix.Count == 0 || dcMap.CaMapSuffix.Count == 0)
            {
                return cdnUrl;
            }

            string dcSuffix = dcMap.DcMapSuffix.TryGetValue(dcId, out string val1) ? val1 : string.Empty;
            // The acceleration suffix is added only for datacenter 1 when the user's CDN type is
            // the string "1". Otherwise it is empty.
            string caSuffix = dcId == 1 && (string)initJspGlobal["USER_CDN_TYPE_ID"] == "1" ? (dcMap.CaMapSuffix.TryGetValue(dcId, out string val2) ? val2 : string.Empty) : string.Empty;

            string[] split = cdnUrl.Split('.');
            split[0] = $"{split[0]}.";
            split[0] = DomainReplace(split[0], initJspGlobal);
            split[0] = dcMap.DcRegEx.Replace(split[0], "") + dcSuffix + caSuffix;
            return string.Join(".", split);
        }
        /// <summary>
        /// Ignored when data is already cached or the input is empty. Parse errors are swallowed,
        /// and the JSON is accepted only when all four keys that the other methods read are
        /// present. It does not reset a DCMap that is already built.
        /// </summary>
        public void SetInitJspGlobal(string jsData)
        {
            if (this.initJspGlobal == null && !string.IsNullOrEmpty(jsData))
            {
                try
                {
                    JObject initJspGlobal = JObject.Parse(jsData);
                    if (initJspGlobal != null && initJspGlobal.ContainsKey("USER_DC_JSON") && initJspGlobal.ContainsKey("CONTENT_ACCELERATION_JSON")
                        && initJspGlobal.ContainsKey("USER_CDN_TYPE_ID") && initJspGlobal.ContainsKey("dcExtnExistedList"))
                    { this.initJspGlobal = initJspGlobal; }
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Clears both caches so that the next GetDcUrl fetches the data again and rebuilds the
        /// regex.
        /// </summary>
        public void ClearData()
        {
            this.dcMap = null;
            this.initJspGlobal = null;
        }

        /// <summary>
        /// Class to store datacenter regex
        /// </summary>
        private class DCMap
        {
            public Regex DcRegEx { get; set; }
            /// <summary>
            /// Keyed by the "id" values from the datacenter list; a repeated id keeps the suffix
            /// that was read last.
            /// </summary>
            public Dictionary<int, string> DcMapSuffix { get; set; } = new Dictionary<int, string>();
            public Dictionary<int, string> CaMapSuffix { get; set; } = new Dictionary<int, string>();
        }
    }
}
