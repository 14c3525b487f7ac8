/*
 * Server API contract in which every method returns void and reports through a callback whose last
 * argument is a SeldedexException. Results and failures therefore arrive asynchronously, in the
 * callback. Most methods take a dcId string first. Calls are grouped by area: login and
 * privileges, x-ref revision lookup, uploads, downloads, attached documents and custom objects.
 * Upload types chain from one call to the next, as noted on the upload members.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using ElviDor.Helpers;
using ElviDor.Models;

using Newtonsoft.Json.Linq;

namespace ElviDor.Interfaces
{
    public interface ISeldedexAPIService
    {

        #region Login Api
        /// <summary>
        /// Method to validate user, return USP on success and exception on failure
        /// </summary>
        /// <param name="callback">object with Login and Session ID data</param>
        void GetUspBasedOnSessionID(Action<USPDetail, SeldedexException> callback);

        /// <summary>
        /// Method to checks the privilege of users in a workspace 
        /// </summary>
        /// <param name="dcId"></param>
        /// <param name="projectId"></param>
        /// <param name="callback"></param>
        void GetProjectPrivillage(string dcId, string projectId, Action<List<int>, SeldedexException> callback);
        #endregion

        #region XRefs API
        /// <summary>
        /// xRefData is a single string, not a list of x-refs. Results come back as a list of
        /// XRefRevisionData.
        /// </summary>
        void GetPreviousXRefRevisionData(string dcId, string projectId, string folderId, string xRefData, Action<List<XRefRevisionData>, SeldedexException> callback);
        #endregion

        #region Upload Api
        /// <summary>
        /// Validation results arrive as a list of plain objects, so callers have to cast each entry
        /// before use.
        /// </summary>
        void UploadEventValidation(string dcId, string projectId, string folderId, UploadFileDetail uploadFileDetail, Action<List<object>, SeldedexException> callback);
        // Uploading file to the server 
        void UploadFileToServer(string dcId, string projectId, bool hasXRefs, List<MultipartFormData> paramData, Action<object, SeldedexException> callback);
        /// <summary>
        /// Overloaded by the UploadFileChunks in the NWF region, which has the same leading string
        /// and int parameters but no fileName. Adding or dropping the fileName argument therefore
        /// silently switches between the two calls.
        /// </summary>
        void UploadFileChunks(string dcId, string projectId, string folderId, string filePath, int fileType, string fileName, Action<FileChunkDetail, SeldedexException> callback);
        /// <summary>
        /// Its FileChunkDetail parameter matches what UploadFileChunks reports. Its
        /// RevitUploadDocumentDetail result is the type that UploadController158Data and
        /// SaveBimObjectJsonMetadata take, so these calls chain in that order.
        /// </summary>
        void UploadController184Data(string dcId, CurrentFileInfo currentFileInfo, UploadFileDetail uploadFileDetail, FileChunkDetail fileChunkDetail, Action<RevitUploadDocumentDetail, SeldedexException> callback);
        void UploadController158Data(string dcId, RevitUploadDocumentDetail upFileDeatil, string attachFileName, string attachFileSize, string attachFilePath, Action<bool, SeldedexException> callback);
        void SaveBimObjectJsonMetadata(string dcId, RevitUploadDocumentDetail upFileDeatil, FileChunkDetail fileChunkDetail, Action<bool, SeldedexException> callback);
        void GetLatestPluginVersion(string productName, Action<string, Version, SeldedexException> callback);
        /// <summary>
        /// These getters report a plain object, leaving the caller to interpret the payload.
        /// </summary>
        void GetUploadController137Data(string dcId, string projectId, string folderId, Action<object, SeldedexException> callback);
        void GetUploadController117Data(string dcId, string projectId, string folderId, Action<object, SeldedexException> callback);
        void GetUploadController801Data(string dcId, string projectId, string folderId, string filenames, Action<object, SeldedexException> callback);
        void GetUploadController802Data(string dcId, string projectId, string folderId, int validationType, int documentTypeId, string filenameWithExtension, string docRef, string revision, Action<object, SeldedexException> callback);
        #endregion

        #region Download Api
        /// <summary>
        /// The CancellationTokenSource is passed by ref, so the implementation can replace the
        /// caller's variable. Read it back after the call instead of keeping an earlier copy.
        /// </summary>
        void DownloadFile(string dcId, DownloadFileDetail fileDetail, string productName, ref CancellationTokenSource cancellationTokenSource, Action<DownloadFileDetail, string, SeldedexException> callback);
        #endregion

        #region NWF API
        /// <summary>
        /// Each result entry is a raw JObject under a string key. That JObject type is what
        /// DownloadSelectedNwfFile takes as fileToDownload.
        /// </summary>
        void GetAttachedNWFDocuments(string dcId, string projectId, string bimModelId, Action<Dictionary<string, JObject>, SeldedexException> callback);
        void UploadFileChunks(string dcId, string projectId, string modelId, string filePath, int fileType, Action<FileChunkDetail, SeldedexException> callback);
        void UploadFileAsExternalAttachment(string dcId, string projectId, string modelId, string fileName, string filePath, Action<SeldedexException> callback);
        void DownloadSelectedNwfFile(string dcId, string modelId, JObject fileToDownload, Action<string, SeldedexException> callback);

        #endregion

        #region Custom Object API
        void DownloadFileFromUrlAtSpecifiedPath(string strUrl, string downloadedfilePath, Action<bool, SeldedexException> callback);
        void getCustomObjectTemplateList(string dcId, string projectId, int customObjectContextId, Action<string, string, int, SeldedexException> callback);
        void getCustomObjectTemplate(string dcId, string projectId, string modelId, string customObjectTemplateId, string customObjectTemplateGroupId, int customObjectTemplateTypeId, int customObjectContextId, Action<string, SeldedexException> callback);
        /// <summary>
        /// The two getCustomObjectList overloads differ by filterCompnentData. Without it, the
        /// callback gets a string map plus UpdateComponentDataObj pairs. With it, the callback gets
        /// a map of ClashElementData.
        /// </summary>
        void getCustomObjectList(string dcId, string projectId, string modelId, string customObjectTemplateId, string customObjectTemplateGroupId, int customObjectTemplateTypeId, int customObjectContextId, Action<Dictionary<string, string>, List<KeyValuePair<string, UpdateComponentDataObj>>, SeldedexException> callback);
        void getCustomObjectList(string dcId, string projectId, string modelId, string customObjectTemplateId, string customObjectTemplateGroupId, int customObjectTemplateTypeId, int customObjectContextId, string filterCompnentData, Action<Dictionary<string, ClashElementData>, SeldedexException> callback);
        /// <summary>
        /// Save and Update take the object as one prebuilt string and report only an exception.
        /// </summary>
        void SaveCustomObject(string dcId, string data, Action<SeldedexException> callback);
        void UpdateCustomObject(string dcId, string data, Action<SeldedexException> callback);
        #endregion

    }
}
