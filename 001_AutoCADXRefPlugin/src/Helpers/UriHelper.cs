/*
 * Builds the endpoint URLs for the cloud service from three base URLs: Adoddle, Collab and
 * Download. Each base comes from the current user's selected cloud data when it exists, and
 * otherwise from SeldedexConstant defaults. The bases are recomputed on every call, so a change of
 * user or cloud takes effect immediately. Data-centre methods go through GetDCUri, which lets the
 * static dCUriManager replace the base for a numeric dcId. The login, USP and installer-version
 * URLs use the Adoddle base directly and skip that rewrite.
 */
using ElviDor.Managers;

namespace ElviDor.Helpers
{
    public class UriHelper
    {
        /// <summary>
        /// Assigned from outside and shared by all callers. While it is null, every dcId is ignored
        /// and the user or default base is used.
        /// </summary>
        public static IDCUriManager dCUriManager { get; set; }

        #region Url Type
        /// <summary>
        /// Selects which base-URL property GetDCUri starts from before any data-centre rewrite.
        /// </summary>
        enum Services
        {
            Adoddle,
            Collab,
            Download
        }

        private static string AdoddleUrl
        {
            get
            {
                if (SeldedexManager.Instance.User != null && SeldedexManager.Instance.User?.CurrentCloudData != null)
                {
                    return $"{SeldedexManager.Instance.User.CurrentCloudData.Protocol}://{SeldedexManager.Instance.User.CurrentCloudData.AdoddleUrl}/";
                }
                return SeldedexConstant.GetAdoddleBaseUrl;
            }
        }

        private static string CollabUrl
        {
            get
            {
                if (SeldedexManager.Instance.User != null && SeldedexManager.Instance.User?.CurrentCloudData != null)
                {
                    return $"{SeldedexManager.Instance.User.CurrentCloudData.Protocol}://{SeldedexManager.Instance.User.CurrentCloudData.CollabUrl}/";
                }
                return SeldedexConstant.GetCollabBaseUrl;
            }
        }

        private static string DownloadUrl
        {
            get
            {
                if (SeldedexManager.Instance.User != null && SeldedexManager.Instance.User?.CurrentCloudData != null)
                {
                    return $"{SeldedexManager.Instance.User.CurrentCloudData.Protocol}://{SeldedexManager.Instance.User.CurrentCloudData.DownloadUrl}/";
                }
                return SeldedexConstant.GetDownloadBaseUrl;
            }
        }

        /// <summary>
        /// Starts from the chosen base. Only when a manager is set and dcId is non-empty does it
        /// parse dcId as an int and let the manager return the URL, passing the base as a fallback
        /// argument. A null or empty dcId keeps the base unchanged.
        /// </summary>
        private static string GetDCUri(Services service, string dcId) 
        {
            string dcUrl = string.Empty;
            switch (service)
            {
                case Services.Adoddle:
                    dcUrl = AdoddleUrl; break;
                case Services.Collab:
                    dcUrl = CollabUrl; break;
                case Services.Download:
                    dcUrl = DownloadUrl; break;
            }

            if (dCUriManager != null && !string.IsNullOrEmpty(dcId))
            {
                // A non-numeric dcId makes int.Parse throw FormatException, which is not caught
                // here and reaches the URL builder's caller.
                dcUrl = dCUriManager.GetDcUrl(int.Parse(dcId), dcUrl);
            }
            return dcUrl;
        }
        #endregion

        /// <summary>
        /// Always built from the user or default Adoddle base and never routed by data centre,
        /// because login comes before any dcId is known.
        /// </summary>
        public static string LoginUrl()
        {
            return AdoddleUrl + "adoddlepublic/publicSignin.jsp";
        }
        public static string GetUspBasedOnSessionIDUrl()
        {
            return AdoddleUrl + "commonapi/user/getUspBasedOnSessionID";
        }

        public static string GetProjectPrivillageUrl(string dcId, string projectId)
        {
            return GetDCUri(Services.Adoddle, dcId) + $"adoddle/dashboard?action_id=207&projectId={projectId}";
        }
        public static string GetPreviousRevisionOfXrefUrl(string dcId, string projectId, string folderId)
        {
            return GetDCUri(Services.Collab, dcId) + $"api/workspace/{projectId}/folder/{folderId}/getPreviousRevisionOfXref";
        }
        public static string GetAdoddleUploadUrl(string dcId) 
        {
            return GetDCUri(Services.Adoddle, dcId) + "adoddle/upload";
        }

        public static string SaveBimObjectJsonMetadata(string dcId) 
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/model/saveBimObjectJsonMetadata";
        }

        public static string GetUploadEventValidationUrl(string dcId) 
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/event/uploadEventValidation";
        }

        public static string GetUploadFileWithDistributionUrl(string dcId, string projectId) 
        {
            return GetDCUri(Services.Adoddle, dcId) + $"adoddlenavigatorapi/documents/upload_file_with_distribution/{projectId}" ;
        }

        public static string GetUploadFileChunkUrl(string dcId, string actionId) 
        {
            // The t parameter is the current Unix time in milliseconds, so each call produces a
            // distinct URL for the same chunk action.
            return string.Format("{0}adoddle/adoddleUpload?action_id={1}&t={2}", GetDCUri(Services.Adoddle, dcId), actionId, System.DateTimeOffset.Now.ToUnixTimeMilliseconds());
        }

        public static string GetLatestPluginInstallerVersionUrl() 
        {
            // Not data-centre routed; it uses the user or default Adoddle base like the login URL.
            return AdoddleUrl + "commonapi/model/getLatestInstallerVersion/plugin";
        }

        public static string GetNwsNwcDownloadUrl(string dcId, string projectId, string modelId, string revisionId, string auditTrail) 
        {
            // auditTrail is appended directly after the nwc segment with no separator added, so
            // the caller supplies any leading "?" or "/" it needs.
            return GetDCUri(Services.Collab, dcId) + $"api/workspace/{projectId}/model/{modelId}/downloadIfcFile/-1/-1/{revisionId}/3/nwc{auditTrail}";
        }

        public static string GetNwsNativeDownloadUrl(string dcId, string projectId, string modelId, string revisionId) 
        {
            return GetDCUri(Services.Collab, dcId) + $"api/workspace/{projectId}/model/{modelId}/downloadIfcFile/-1/-1/{revisionId}/3/native?comingFromApp=Navisworks";
        }
        public static string GetNwsIfcDownloadUrl(string dcId, string projectId, string modelId, string revisionId, string auditTrail) 
        {
            // Same path as the NWC URL except for the ifc format segment, with auditTrail again
            // appended as given.
            return GetDCUri(Services.Collab, dcId) + $"api/workspace/{projectId}/model/{modelId}/downloadIfcFile/-1/-1/{revisionId}/3/ifc{auditTrail}";
        }

        public static string GetModelExternalAttachmentList(string dcId, string projectId, string bimModelId) 
        {
            return GetDCUri(Services.Adoddle, dcId) + $"commonapi/model/getModelExternalAttachmentList?projectId={projectId}&bimModelId={bimModelId}";
        }

        public static string GetSelectedFileDownload(string dcId) 
        {
            // Uses the Download base rather than Adoddle or Collab, and is still rewritten by the
            // manager when dcId is given.
            return GetDCUri(Services.Download, dcId) + $"download/document/batch";
        }

        public static string GetCustomObjectTemplateList(string dcId)
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/adoddleCustomObject/getCustomObjectTemplateList";
        }

        public static string GetCustomObjectTemplate(string dcId)
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/adoddleCustomObject/getCustomObjectTemplate";
        }

        public static string GetCustomObjectList(string dcId)
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/adoddleCustomObject/getCustomObjectList";
        }

        public static string GetCustomObjectWithTemplate(string dcId)
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/adoddleCustomObject/getCustomObjectWithTemplate";
        }

        public static string SaveCustomObject(string dcId)
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/adoddleCustomObject/saveCustomObject";
        }
        public static string UpdateCustomObject(string dcId)
        {
            return GetDCUri(Services.Adoddle, dcId) + "commonapi/adoddleCustomObject/updateCustomObject";
        }

        /// <summary>
        /// Passes a null dcId, so the Download base is never rewritten by the manager. The token is
        /// inserted into the query without encoding.
        /// </summary>
        public static string GetAutoUpdate(string token)
        {
            return GetDCUri(Services.Download,null) + $"download/public/document?uuid={token}";
        }
    }
}
