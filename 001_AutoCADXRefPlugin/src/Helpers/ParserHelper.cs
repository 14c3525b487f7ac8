/*
 * Turns raw XML and JSON server responses into model objects for the version check, login,
 * data-centre selection, privileges, xref revisions, uploads, downloads, NWF data and clash data.
 * Every method is static and keeps no state, so the methods can be called in any order. Most
 * parsers return a bool that says whether parsing succeeded and pass the result out through an out
 * parameter. Any exception is caught and becomes false. ParseUploadFileData and
 * ParseDownloadFileData instead return the object itself, or null on failure. UploadFileStatus
 * goes the other way and builds a JSON status string.
 */
using ElviDor.Models;
using ElviDor.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ElviDor.Helpers
{
    public class ParserHelper
    {
        /// <summary>
        /// Returns true whenever the XML loads, even if the product node is absent, and leaves both
        /// outs null in that case, so callers must check versionDetail as well as the result. A
        /// missing latestVersion or Installer_Download_URL child makes InnerText throw on null, and
        /// a version string that Version cannot parse also throws; both end in false.
        /// </summary>
        public static bool ParseLatestVersionResponse(string response, string productName, out Version versionDetail, out string downloadUrl)
        {
            versionDetail = null;
            downloadUrl = null;
            try
            {
                XmlNode productNode = null;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);

                // The path is relative to the root element, so it matches root/dc/all/<product>,
                // with the product name title-cased before the lookup.
                productNode = doc.DocumentElement.SelectSingleNode($"dc/all/{productName.ToTitleCase()}");
                if (productNode != null)
                {
                    versionDetail = new Version(productNode.SelectSingleNode("latestVersion").InnerText);
                    downloadUrl = productNode.SelectSingleNode("Installer_Download_URL").InnerText;
                }
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Each usp.* field falls back to an empty string when absent. A JSON body of "null" gives
        /// a null jsonObj and returns false. A top-level array fails the JObject cast and also
        /// returns false.
        /// </summary>
        public static bool ParseLoginResponse(string response, out UserDetail userDetail)
        {
            userDetail = null;
            try
            {
                JObject jsonObj = (JObject)JsonConvert.DeserializeObject(response);
                if (jsonObj != null)
                {
                    userDetail = new UserDetail();
                    userDetail.UserId = jsonObj.SelectToken("usp.userID")?.ToString() ?? "";
                    userDetail.EmailId = jsonObj.SelectToken("usp.email")?.ToString() ?? "";
                    userDetail.SessionId = jsonObj.SelectToken("usp.aSessionId")?.ToString() ?? "";
                    userDetail.TimeZoneId = jsonObj.SelectToken("usp.timezoneId")?.ToString() ?? "";

                    // When selectedCloudData is absent, CurrentCloudData stays unset, and
                    // UriHelper then falls back to its constant base URLs for this user.
                    if (jsonObj.SelectToken("selectedCloudData") != null)
                    {
                        userDetail.CurrentCloudData = JsonConvert.DeserializeObject<SelectedCloudData>(jsonObj.SelectToken("selectedCloudData").ToString());
                    }
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Succeeds whenever deserialisation does not throw, including for the literal JSON "null",
        /// which gives true with a null uspDetail.
        /// </summary>
        public static bool ParseUSPResponse(string response, out USPDetail uspDetail)
        {
            uspDetail = null;
            try
            {
                uspDetail = JsonConvert.DeserializeObject<USPDetail>(response);
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Both keys are checked, and download is assigned second, so it wins when both are
        /// present. A JSON object with neither key still returns true with selectedItem null.
        /// </summary>
        public static bool ParseDataCenterData(string response, out SelectedItem selectedItem)
        {
            selectedItem = null;
            try
            {
                JObject jsonObj = (JObject)JsonConvert.DeserializeObject(response);
                if (jsonObj != null)
                {
                    var uploadToken = jsonObj.SelectToken("upload");
                    var downloadToken = jsonObj.SelectToken("download");
                    if (uploadToken != null)
                    {
                        selectedItem = uploadToken.ToObject<SelectedItem>();
                    }
                    if (downloadToken != null)
                    {
                        selectedItem = downloadToken.ToObject<SelectedItem>();
                    }
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// The privileges value is one comma-separated string. For example, "1,5,,7" gives [1, 5,
        /// 7] because empty pieces are dropped. A missing privileges token throws on ToString, and
        /// a non-numeric piece makes int.Parse throw; both return false.
        /// </summary>
        public static bool ParseProjectPrivillageData(string response, out List<int> privillages)
        {
            privillages = null;
            try
            {
                JObject jsonObj = (JObject)JsonConvert.DeserializeObject(response);
                if (jsonObj != null)
                {
                    string privillage = jsonObj.SelectToken("privileges").ToString();
                    privillages = privillage.Split(',')
                        .Where(str => !string.IsNullOrEmpty(str))
                        .Select(int.Parse).ToList();
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// The out list starts empty rather than null, so callers get an empty list both on failure
        /// and when no revisions exist.
        /// </summary>
        public static bool ParseXRefRevisionData(string response, out List<XRefRevisionData> xRefRevisionDatas)
        {
            xRefRevisionDatas = new List<XRefRevisionData>();
            try
            {
                var xmlData = XDocument.Parse(response);

                // Matches RevisionVO elements at any depth beneath any seldedexDataList element.
                var revisionNodes = xmlData.Descendants("seldedexDataList").Descendants("RevisionVO");

                if (revisionNodes != null && revisionNodes.Count() > 0)
                {
                    // Missing child elements become null strings. Revision_Counter falls back to 0
                    // when absent or non-numeric, so "abc" gives 0.
                    xRefRevisionDatas = revisionNodes.Select(rev => new XRefRevisionData
                    {
                        FolderID = rev.Element("FolderID")?.Value,
                        RevisionID = rev.Element("RevisionID")?.Value,
                        DocumentID = rev.Element("DocumentID")?.Value,
                        ImmParentRevId = rev.Element("ImmParentRevId")?.Value,
                        Revision_Counter = int.TryParse(rev.Element("Revision_Counter")?.Value, out int counter) ? counter : 0,
                        ParentFilename = rev.Element("ParentFilename")?.Value,
                        ParentRevisionId = rev.Element("ParentRevisionId")?.Value,
                        FileName = rev.Element("FileName")?.Value
                    }).ToList();
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }


        /// <summary>
        /// The empty-string and literal "null" checks make an empty body or a "null" body return
        /// false rather than true with a null result. The object result is whatever JSON shape
        /// Newtonsoft builds.
        /// </summary>
        public static bool ParseUploadController137Data(string response, out object validationData)
        {
            validationData = null;
            try
            {
                if (!string.IsNullOrEmpty(response) && response != "null")
                {
                    validationData = JsonConvert.DeserializeObject<object>(response);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Same guard as the 137 parser, but the body must be a JSON array, or deserialisation
        /// throws and the result is false.
        /// </summary>
        public static bool ParseUploadController801Data(string response, out List<object> validationData)
        {
            validationData = null;
            try
            {
                if (!string.IsNullOrEmpty(response) && response != "null")
                {
                    validationData = JsonConvert.DeserializeObject<List<object>>(response);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Identical in behaviour to the 137 parser: a loosely typed object for any non-empty body
        /// other than "null".
        /// </summary>
        public static bool ParseUploadController802Data(string response, out object validationData)
        {
            validationData = null;
            try
            {
                if (!string.IsNullOrEmpty(response) && response != "null")
                {
                    validationData = JsonConvert.DeserializeObject<object>(response);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Unlike the other controller parsers, the out starts as an empty list. It stays empty for
        /// an empty body, a "null" body or invalid JSON, because a throwing deserialisation never
        /// reaches the assignment.
        /// </summary>
        public static bool ParseUploadEventValidationData(string response, out List<object> validationData)
        {
            validationData = new List<object>();
            try
            {
                if (!string.IsNullOrEmpty(response) && response != "null")
                {
                    validationData = JsonConvert.DeserializeObject<List<object>>(response);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Only the first success file name is used, as the key into bimRevisionVOMap. Zero
        /// successes give false even if failFileNames is filled. A missing successFileNames or
        /// failFileNames token makes SelectToken return null and the ToObject call throw. A success
        /// name absent from the map throws KeyNotFoundException. Both cases end in false.
        /// </summary>
        public static bool ParseUploadController184Data(string response, out RevitUploadDocumentDetail uploadFileData)
        {
            uploadFileData = null;
            try
            {
                if (!string.IsNullOrEmpty(response) && response != "null")
                {
                    JObject jsonObj = (JObject)JsonConvert.DeserializeObject(response);
                    if (jsonObj != null)
                    {
                        List<string> successFileNames = jsonObj.SelectToken("successFileNames").ToObject<List<string>>();
                        List<string> failFileNames = jsonObj.SelectToken("failFileNames").ToObject<List<string>>();

                        if (successFileNames != null && successFileNames.Count() > 0)
                        {
                            Dictionary<string, RevitUploadDocumentDetail> bimRevisionVOMap = jsonObj.SelectToken("bimRevisionVOMap").ToObject<Dictionary<string, RevitUploadDocumentDetail>>();
                            if (bimRevisionVOMap != null && bimRevisionVOMap.Count() > 0)
                            {
                                uploadFileData = bimRevisionVOMap[successFileNames[0]];
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// The return value reports only whether parsing worked; the upload outcome is carried in
        /// uploadStatus. Only the first entry is read, and "Success" counts as success because of
        /// ToLower. If that entry lacks an uploadStatus key, the lookup throws, the method returns
        /// false and uploadStatus stays false.
        /// </summary>
        public static bool ParseUploadController158Data(string response, out bool uploadStatus)
        {
            uploadStatus = false;
            try
            {
                if (!string.IsNullOrEmpty(response) && response != "null")
                {
                    var data = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(response);
                    if (data != null && data.Count() > 0)
                    {
                        uploadStatus = data[0]["uploadStatus"].ToLower() == "success";
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// The body is a JSON array of strings whose first string is itself JSON for a document
        /// list. For example, ["[{\"documentId\":\"12\"}]"] returns true. The result is true only
        /// when the first document has a non-empty documentId. An inner "null" makes Count throw on
        /// null, which gives false.
        /// </summary>
        public static bool ParseUploadXRefData(string response)
        {
            try
            {
                List<string> successFileNames = JsonConvert.DeserializeObject<List<string>>(response);

                if (successFileNames != null && successFileNames.Count() > 0)
                {
                    List<DocumentDeatil> documentDetail = JsonConvert.DeserializeObject<List<DocumentDeatil>>(successFileNames.First());
                    if (documentDetail.Count() > 0)
                    {
                        var document = documentDetail.First();
                        if (document != null && !string.IsNullOrEmpty(document.documentId))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Gives false for a "null" body, which deserialises to null, and for invalid JSON.
        /// </summary>
        public static bool ParseUploadChunkData(string response, out FileChunkDetail fileChunkDetail)
        {
            fileChunkDetail = null;
            try
            {
                fileChunkDetail = JsonConvert.DeserializeObject<FileChunkDetail>(response);
                if (fileChunkDetail != null)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// An ExpandoObject is used so the message key is left out entirely when no message is
        /// given. For example, ("success", "a.dwg", null) serialises to
        /// {"upload":"success","fileName":"a.dwg"}.
        /// </summary>
        public static string UploadFileStatus(string uploadStatus, string uploadFilename, string uploadFileMsg)
        {
            dynamic uploadRes = new System.Dynamic.ExpandoObject();
            uploadRes.upload = uploadStatus;
            uploadRes.fileName = uploadFilename;
            if (!string.IsNullOrEmpty(uploadFileMsg))
            {
                uploadRes.message = uploadFileMsg;
            }
            return JsonConvert.SerializeObject(uploadRes);
        }


        /// <summary>
        /// Accepts only a JSON array with exactly one element. Zero or several elements give null,
        /// and a top-level object fails the JArray cast, which also gives null.
        /// </summary>
        public static UploadFileDetail ParseUploadFileData(string jsonData)
        {
            UploadFileDetail uploadFileData = null;
            try
            {
                JArray jsonObj = (JArray)JsonConvert.DeserializeObject(jsonData);
                if (jsonObj != null && jsonObj.Count() == 1)
                {
                    uploadFileData = jsonObj[0].ToObject<UploadFileDetail>();
                }
            }
            catch (Exception) { }
            return uploadFileData;
        }

        /// <summary>
        /// Returns null on invalid JSON, so callers can tell a failure apart from an empty array.
        /// </summary>
        public static List<DownloadFileDetail> ParseDownloadFileData(string jsonData)
        {
            List<DownloadFileDetail> downloadFileData = null;
            try
            {
                downloadFileData = JsonConvert.DeserializeObject<List<DownloadFileDetail>>(jsonData);
            }
            catch (Exception) { }
            return downloadFileData;
        }

        /// <summary>
        /// The out starts as an empty instance. For a "null" body, deserialisation assigns null,
        /// and the SourcePathUrl access then throws, so the method returns false with a null out.
        /// True requires a non-empty SourcePathUrl.
        /// </summary>
        public static bool ParseNwfFileData(string response, out SelectedNWFFileData selectedNWFFileData)
        {
            selectedNWFFileData = new SelectedNWFFileData();
            try
            {
                if (!string.IsNullOrEmpty(response))
                {
                    selectedNWFFileData = JsonConvert.DeserializeObject<SelectedNWFFileData>(response);
                    if (!string.IsNullOrEmpty(selectedNWFFileData.SourcePathUrl))
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Expects a JSON object holding a data array. It returns false for an empty string, a
        /// missing or empty data array, or unparsable input. Otherwise it returns true even if
        /// every item is filtered out and the list stays empty.
        /// </summary>
        public static bool ParseClashElementData(string jsonResponse, out List<ClashElementData> clashElements)
        {
            clashElements = new List<ClashElementData>();

            try
            {
                if (string.IsNullOrEmpty(jsonResponse))
                    return false;

                JArray dataArray = JObject.Parse(jsonResponse)["data"] as JArray;
                if (dataArray == null || dataArray.Count == 0)
                    return false;

                foreach (var item in dataArray)
                {
                    ClashElementData data = new ClashElementData();

                    // Extract basic fields
                    data.CustomObjectInstanceId = item["customObjectInstanceId"]?.ToString() ?? string.Empty;

                    // Extract status name from the first element in the status array
                    var statusArray = item["customObjectComponents"]?["status"] as JArray;
                    // Only the first status entry is read. A missing customObjectComponents,
                    // status array or statusName collapses to an empty string through the
                    // null-conditional chain.
                    data.StatusName = statusArray?.FirstOrDefault()?["statusName"]?.ToString() ?? string.Empty;

                    data.CustomObjectCodeNumber = item["customObjectCodeNum"]?.ToString() ?? string.Empty;

                    // Extract title from the title array
                    var titleArray = item["customObjectComponents"]?["title"] as JArray;
                    data.Title = titleArray?.FirstOrDefault()?["title"]?.ToString() ?? string.Empty;

                    // Extract attributes for Element IDs
                    var attributesArray = item["customObjectComponents"]?["customAttributes"] as JArray;
                    // Without a customAttributes array, neither element ID is set here, and the
                    // item is judged only by the check below.
                    if (attributesArray != null)
                    {
                        string element1Id = null;
                        string element2Id = null;

                        foreach (var attribute in attributesArray)
                        {
                            string attributeName = attribute["attributeName"]?.ToString();
                            string attributeValue = attribute["attributeValue"]?.ToString();

                            // If the same attribute name repeats, a later value overwrites an
                            // earlier one until both IDs have been found.
                            if (!string.IsNullOrEmpty(attributeName) && !string.IsNullOrEmpty(attributeValue))
                            {
                                if (attributeName == "Clash Element1")
                                {
                                    // The ID is the text before the first '#'. For example,
                                    // "4711#Wall" gives "4711". Because the test is greater than
                                    // 0, a value with no '#' or one starting with '#' yields no
                                    // ID.
                                    var hashIndx = attributeValue.IndexOf('#');
                                    if (hashIndx > 0) {
                                        element1Id = attributeValue.Substring(0, hashIndx);
                                    }
                                }
                                else if (attributeName == "Clash Element2")
                                {
                                    var hashIndx = attributeValue.IndexOf('#');
                                    if (hashIndx > 0)
                                    {
                                        element2Id = attributeValue.Substring(0, hashIndx);
                                    }
                                }

                                // Break early if both found
                                if (element1Id != null && element2Id != null)
                                    break;
                            }
                        }

                        // An attribute that is missing or has no usable prefix leaves its ID
                        // empty, and that excludes the item from the result.
                        data.Element1Id = element1Id ?? string.Empty;
                        data.Element2Id = element2Id ?? string.Empty;
                    }

                    // Only add to list if we have both element IDs
                    if (!string.IsNullOrEmpty(data.Element1Id) && !string.IsNullOrEmpty(data.Element2Id))
                    {
                        // Items that lack either ID are dropped silently, so the output can be
                        // shorter than the data array.
                        clashElements.Add(data);
                    }
                }

                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }
    }
}
