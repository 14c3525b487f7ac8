/*
 * Implements ISeldedexAPIService synchronously: every method that returns normally has invoked its
 * callback once, either with results and a null error or with null, false or 0 results and a
 * SeldedexException. Six methods reach the server through the network service that the injected
 * manager supplies on each call, reading the session id from SeldedexManager.Instance.User at call
 * time, so User must be set by a login first or a null session id is passed. Get, Post and Form
 * shape the requests, and Failure turns any non-OK answer into the exception. The remaining
 * methods make no request and answer at once with the NotOffered message.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Managers;
using ElviDor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ElviDor.Services
{
    /// <summary>
    /// Seldedex server calls of the AutoCAD plug-in: each one sends the user's session as cookie to the
    /// UriHelper URL, reads the answer with ParserHelper and calls its callback before it returns.
    /// </summary>
    public class SeldedexAPIService : ISeldedexAPIService
    {
        /// <summary>
        /// Post always sends this type, matching the name=value&amp;name=value bodies that Form
        /// builds; the multipart upload does not use it.
        /// </summary>
        private const string FormContentType = "application/x-www-form-urlencoded";
        /// <summary>
        /// Message for the exception that each method without a server call hands to its callback
        /// at once.
        /// </summary>
        private const string NotOffered = "This call is not offered by the AutoCAD plug-in.";
        /// <summary>
        /// Each request asks this manager afresh for the network service; no service instance is
        /// kept in this class.
        /// </summary>
        private readonly INetworkServiceManager networkServiceManager;

        public SeldedexAPIService(INetworkServiceManager networkServiceManager)
        {
            this.networkServiceManager = networkServiceManager;
        }

        /// <summary>
        /// Read at every request, so once SeldedexManager.Destroy has set User to null, later
        /// requests carry a null session id.
        /// </summary>
        private static string SessionId => SeldedexManager.Instance.User?.SessionId;

        private NetworkResponse Get(string url)
        {
            return networkServiceManager.GetNetworkService().Get(url, SessionId, null);
        }

        private NetworkResponse Post(string url, string paramData)
        {
            return networkServiceManager.GetNetworkService().Post(url, SessionId, FormContentType, paramData);
        }

        /// <summary>
        /// Reads the arguments as name, value, name, value; each value is escaped with
        /// Uri.EscapeDataString (null becomes empty) while names are used as given, and a trailing
        /// name without a value is dropped because the loop needs i + 1 in range. Example:
        /// Form("a", "x y", "b", null) gives "a=x%20y&amp;b=".
        /// </summary>
        private static string Form(params string[] namesAndValues)
        {
            var fields = new List<string>();
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                fields.Add(namesAndValues[i] + "=" + Uri.EscapeDataString(namesAndValues[i + 1] ?? string.Empty));
            }
            return string.Join("&", fields);
        }

        /// <summary>
        /// The server's refusal (or the network's failure) as an exception; null when the answer is 200 OK.
        /// </summary>
        private static SeldedexException Failure(NetworkResponse response)
        {
            // Only HTTP_OK counts as success; any other status becomes an exception whose message
            // is the response body, or the status description when the body is null or empty.
            if (response.StatusCode == ANetworkService.HTTP_OK)
            {
                return null;
            }
            return new SeldedexException(string.IsNullOrEmpty(response.Content) ? response.StatusDescription : response.Content);
        }

        #region Login Api
        public void GetUspBasedOnSessionID(Action<USPDetail, SeldedexException> callback)
        {
            var response = Get(UriHelper.GetUspBasedOnSessionIDUrl());
            var failure = Failure(response);
            // Success needs an OK answer, a parser that returns true and a non-null detail; an OK
            // answer that fails either check gives the generic "Invalid USP response" error, while
            // a non-OK answer passes the server's own text on.
            if (failure == null && ParserHelper.ParseUSPResponse(response.Content, out USPDetail uspDetail) && uspDetail != null)
            {
                callback(uspDetail, null);
                return;
            }
            callback(null, failure ?? new SeldedexException("Invalid USP response"));
        }

        public void GetProjectPrivillage(string dcId, string projectId, Action<List<int>, SeldedexException> callback)
        {
            var response = Get(UriHelper.GetProjectPrivillageUrl(dcId, projectId));
            var failure = Failure(response);
            // dcId and projectId only shape the URL; the parsed privileges arrive as a list of
            // ints, and a failed parse of an OK answer gives the generic privilege error.
            if (failure == null && ParserHelper.ParseProjectPrivillageData(response.Content, out List<int> privillages))
            {
                callback(privillages, null);
                return;
            }
            callback(null, failure ?? new SeldedexException("Invalid privilege response"));
        }
        #endregion

        #region XRefs API
        public void GetPreviousXRefRevisionData(string dcId, string projectId, string folderId, string xRefData, Action<List<XRefRevisionData>, SeldedexException> callback)
        {
            // The whole xRefData string travels as one escaped form field; dcId, projectId and
            // folderId only shape the URL.
            var response = Post(UriHelper.GetPreviousRevisionOfXrefUrl(dcId, projectId, folderId), Form("xRefData", xRefData));
            var failure = Failure(response);
            if (failure == null)
            {
                // After an OK answer the callback receives whatever list the parser set, with no
                // error, regardless of what the parser returns.
                ParserHelper.ParseXRefRevisionData(response.Content, out List<XRefRevisionData> xRefRevisionDatas);
                callback(xRefRevisionDatas, null);
                return;
            }
            callback(null, failure);
        }
        #endregion

        #region Upload Api
        public void UploadEventValidation(string dcId, string projectId, string folderId, UploadFileDetail uploadFileDetail, Action<List<object>, SeldedexException> callback)
        {
            // The single detail is sent as a one-element JSON array; Newtonsoft writes the
            // JsonExtensionData Attributes as top-level properties beside projectId, folderId,
            // tempZipFilePath and zipFileName, so every attribute the page sent goes back out.
            string uploadFileDetails = JsonConvert.SerializeObject(new List<UploadFileDetail> { uploadFileDetail });
            // dcId goes into the URL only, while projectId and folderId are sent as their own form
            // fields next to the JSON.
            var response = Post(UriHelper.GetUploadEventValidationUrl(dcId), Form("projectId", projectId, "folderId", folderId, "uploadFileDetails", uploadFileDetails));
            var failure = Failure(response);
            if (failure == null && ParserHelper.ParseUploadEventValidationData(response.Content, out List<object> validationData))
            {
                callback(validationData, null);
                return;
            }
            callback(null, failure ?? new SeldedexException("Invalid upload validation response"));
        }

        public void UploadFileToServer(string dcId, string projectId, bool hasXRefs, List<MultipartFormData> paramData, Action<object, SeldedexException> callback)
        {
            // hasXRefs picks the endpoint: the upload URL built from dcId alone for a file with
            // x-refs, otherwise the upload-with-distribution URL that also takes projectId.
            string url = hasXRefs ? UriHelper.GetAdoddleUploadUrl(dcId) : UriHelper.GetUploadFileWithDistributionUrl(dcId, projectId);
            // Sent through PostMultipart with null as the content-type argument, not the form type
            // that Post uses.
            var response = networkServiceManager.GetNetworkService().PostMultipart(url, SessionId, null, paramData);
            var failure = Failure(response);
            // ParseUploadXRefData serves only as a yes/no check: on success the callback gets the
            // raw response text, and when an OK answer fails the check the error message carries
            // that same text.
            if (failure == null && ParserHelper.ParseUploadXRefData(response.Content))
            {
                callback(response.Content, null);
                return;
            }
            callback(null, failure ?? new SeldedexException("Upload failed: " + response.Content));
        }

        public void GetLatestPluginVersion(string productName, Action<string, Version, SeldedexException> callback)
        {
            var response = Get(UriHelper.GetLatestPluginInstallerVersionUrl());
            var failure = Failure(response);
            // productName selects the entry the parser reads; the callback gets the download URL
            // before the Version, and this method does not itself store either in
            // SeldedexManager's LatestVersion or LatestVersionDownloadUrl. An OK answer without a
            // usable version gives the generic message naming productName.
            if (failure == null && ParserHelper.ParseLatestVersionResponse(response.Content, productName, out Version version, out string downloadUrl) && version != null)
            {
                callback(downloadUrl, version, null);
                return;
            }
            callback(null, null, failure ?? new SeldedexException("No plugin version for " + productName));
        }

        /// <summary>
        /// From here on no method sends a request: each calls back at once with the NotOffered
        /// exception and null, false or 0 for its results.
        /// </summary>
        public void UploadFileChunks(string dcId, string projectId, string folderId, string filePath, int fileType, string fileName, Action<FileChunkDetail, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void UploadController184Data(string dcId, CurrentFileInfo currentFileInfo, UploadFileDetail uploadFileDetail, FileChunkDetail fileChunkDetail, Action<RevitUploadDocumentDetail, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void UploadController158Data(string dcId, RevitUploadDocumentDetail upFileDeatil, string attachFileName, string attachFileSize, string attachFilePath, Action<bool, SeldedexException> callback)
        {
            callback(false, new SeldedexException(NotOffered));
        }

        public void SaveBimObjectJsonMetadata(string dcId, RevitUploadDocumentDetail upFileDeatil, FileChunkDetail fileChunkDetail, Action<bool, SeldedexException> callback)
        {
            callback(false, new SeldedexException(NotOffered));
        }

        public void GetUploadController137Data(string dcId, string projectId, string folderId, Action<object, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void GetUploadController117Data(string dcId, string projectId, string folderId, Action<object, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void GetUploadController801Data(string dcId, string projectId, string folderId, string filenames, Action<object, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void GetUploadController802Data(string dcId, string projectId, string folderId, int validationType, int documentTypeId, string filenameWithExtension, string docRef, string revision, Action<object, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }
        #endregion

        #region Download Api
        /// <summary>
        /// The callback gets fileDetail back unchanged beside the error; the ref cancellation
        /// source is neither read nor replaced.
        /// </summary>
        public void DownloadFile(string dcId, DownloadFileDetail fileDetail, string productName, ref CancellationTokenSource cancellationTokenSource, Action<DownloadFileDetail, string, SeldedexException> callback)
        {
            callback(fileDetail, null, new SeldedexException(NotOffered));
        }
        #endregion

        #region NWF API
        public void GetAttachedNWFDocuments(string dcId, string projectId, string bimModelId, Action<Dictionary<string, JObject>, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        /// <summary>
        /// Second UploadFileChunks overload, taking modelId and no fileName; it answers the same
        /// way.
        /// </summary>
        public void UploadFileChunks(string dcId, string projectId, string modelId, string filePath, int fileType, Action<FileChunkDetail, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void UploadFileAsExternalAttachment(string dcId, string projectId, string modelId, string fileName, string filePath, Action<SeldedexException> callback)
        {
            callback(new SeldedexException(NotOffered));
        }

        public void DownloadSelectedNwfFile(string dcId, string modelId, JObject fileToDownload, Action<string, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }
        #endregion

        #region Custom Object API
        public void DownloadFileFromUrlAtSpecifiedPath(string strUrl, string downloadedfilePath, Action<bool, SeldedexException> callback)
        {
            callback(false, new SeldedexException(NotOffered));
        }

        /// <summary>
        /// The three-result callback receives null, null and 0 ahead of the error.
        /// </summary>
        public void getCustomObjectTemplateList(string dcId, string projectId, int customObjectContextId, Action<string, string, int, SeldedexException> callback)
        {
            callback(null, null, 0, new SeldedexException(NotOffered));
        }

        public void getCustomObjectTemplate(string dcId, string projectId, string modelId, string customObjectTemplateId, string customObjectTemplateGroupId, int customObjectTemplateTypeId, int customObjectContextId, Action<string, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void getCustomObjectList(string dcId, string projectId, string modelId, string customObjectTemplateId, string customObjectTemplateGroupId, int customObjectTemplateTypeId, int customObjectContextId, Action<Dictionary<string, string>, List<KeyValuePair<string, UpdateComponentDataObj>>, SeldedexException> callback)
        {
            callback(null, null, new SeldedexException(NotOffered));
        }

        public void getCustomObjectList(string dcId, string projectId, string modelId, string customObjectTemplateId, string customObjectTemplateGroupId, int customObjectTemplateTypeId, int customObjectContextId, string filterCompnentData, Action<Dictionary<string, ClashElementData>, SeldedexException> callback)
        {
            callback(null, new SeldedexException(NotOffered));
        }

        public void SaveCustomObject(string dcId, string data, Action<SeldedexException> callback)
        {
            callback(new SeldedexException(NotOffered));
        }

        public void UpdateCustomObject(string dcId, string data, Action<SeldedexException> callback)
        {
            callback(new SeldedexException(NotOffered));
        }
        #endregion
    }
}
