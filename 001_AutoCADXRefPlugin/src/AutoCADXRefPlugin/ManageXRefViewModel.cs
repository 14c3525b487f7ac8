/*
 * Prepares a drawing and its external references for upload as one multipart request. Initialize
 * takes the file list, keeps the entry whose DrawingPath equals its Path as the main drawing, and
 * treats every other entry as an xref row. It fetches project privileges and earlier xref
 * revisions on a background task, then fills the bound lists and flags through BeginInvoke.
 * Checkbox changes flow through UpdateChildren, UpdateSelectAll and UpdateTableData.
 * GetRequestParamData must run only after Initialize has set the main file and upload details; it
 * zips or copies the files and assembles the form fields.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Models;
using ElviDor.Utility;
using ElviDor.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AutoCADXRefPlugin
{
    /// <summary>
    /// Holds the checked state of xref rows, the server's revision history for them, and the upload
    /// options derived from both.
    /// </summary>
    public class ManageXRefViewModel : BaseViewModel
    {
        private readonly ISeldedexAPIService _seldedexAPIManger;
        private readonly IWebViewCallbackService _webViewCallbackService;

        /// <summary>
        /// Xref rows only; the main drawing is never added, so an empty list means the drawing has
        /// no xrefs.
        /// </summary>
        public ObservableCollection<XRefDataItemViewModel> XRefDataList { get; set; } = new ObservableCollection<XRefDataItemViewModel>();
        /// <summary>
        /// Rebuilt by UpdateTableData with one row per checked file, carrying that file's highest
        /// revision counter.
        /// </summary>
        public ObservableCollection<XRefRevisionVO> XRefRevisionDataList { get; set; } = new ObservableCollection<XRefRevisionVO>();
        /// <summary>
        /// Rebuilt by UpdateTableData with one row per distinct file and parent pair among the
        /// checked files' revisions.
        /// </summary>
        public ObservableCollection<XRefRevisionParentVO> XRefRevisionParentDataList { get; set; } = new ObservableCollection<XRefRevisionParentVO>();

        /// <summary>
        /// Both are null until Initialize runs, and GetRequestParamData dereferences them.
        /// </summary>
        private MyXrefInformation mainFileData;
        private UploadFileDetail fileUploadData;

        private bool selectAll;
        public bool SelectAll { get => selectAll; set { if (selectAll != value) { selectAll = value; OnPropertyChanged(nameof(SelectAll)); } } }

        private bool isRevisionUpload;
        public bool IsRevisionUpload { get => isRevisionUpload; set { if (isRevisionUpload != value) { isRevisionUpload = value; OnPropertyChanged(nameof(IsRevisionUpload)); } } }

        private bool isPublishAsNewRevision;
        public bool IsPublishAsNewRevision { get => isPublishAsNewRevision; set { if (isPublishAsNewRevision != value) { isPublishAsNewRevision = value; OnPropertyChanged(nameof(IsPublishAsNewRevision)); } } }

        private bool isLoading;
        public bool IsLoading { get => isLoading; set { if (isLoading != value) { isLoading = value; OnPropertyChanged(nameof(IsLoading)); } } }

        private bool hasXrefUploadPrivilege;
        public bool HasXrefUploadPrivilege { get => hasXrefUploadPrivilege; set { if (hasXrefUploadPrivilege != value) { hasXrefUploadPrivilege = value; OnPropertyChanged(nameof(HasXrefUploadPrivilege)); } } }

        /// <summary>
        /// Replaced in Initialize; it becomes null when the revision lookup fails, and
        /// IsRevisionUpload then stays false.
        /// </summary>
        private List<XRefRevisionData> xRefRevisionList = new List<XRefRevisionData>();

        public ManageXRefViewModel(ISeldedexAPIService seldedexAPIManger, IWebViewCallbackService webViewCallbackService)
        {
            _seldedexAPIManger = seldedexAPIManger;
            _webViewCallbackService = webViewCallbackService;
            isLoading = false;
        }

        /// <summary>
        /// Wraps the callback-style privilege query in Task.Run. It returns whatever list the
        /// callback assigned, or the empty list when the callback reports an error or a null list.
        /// </summary>
        private async Task<List<int>> GetProjectPrivilages(string projectId)
        {
            var privilages = new List<int>();

            await Task.Run(() =>
            {
                _seldedexAPIManger.GetProjectPrivillage(_webViewCallbackService.SelectedProject.dataCenterId.ToString(), projectId, (priv, exce) =>
                {
                    if (priv != null && exce == null)
                    {
                        privilages = priv;
                    }
                });
            });

            return privilages;
        }

        /// <summary>
        /// Wraps the callback-style revision query. An empty list means no earlier revisions, while
        /// null marks a failed query; callers must treat the two differently.
        /// </summary>
        private async Task<List<XRefRevisionData>> GetXRefRevisionData(string projectId, string folderId, string xRefData)
        {
            var xRefRevisionDatas = new List<XRefRevisionData>();

            await Task.Run(() =>
            {
                _seldedexAPIManger.GetPreviousXRefRevisionData(_webViewCallbackService.SelectedProject.dataCenterId.ToString(), projectId, folderId, xRefData, (xRefs, exce) =>
                {
                    if (xRefs != null && exce == null)
                    {
                        xRefRevisionDatas = xRefs;
                    }
                    else
                    {
                        // Unknown revisions: existing x-refs can't be told from new ones, so no upload is built
                        xRefRevisionDatas = null;
                    }
                });
            });
            return xRefRevisionDatas;
        }

        /// <summary>
        /// Builds the revision query string by grouping consecutive xrefs under their parent. For
        /// rows main, A and B under P, and C under Q, it yields "P##A_#B_#|Q##C_#|". A parent that
        /// reappears after a different one starts a new group, and a list with only the main file
        /// yields an empty string.
        /// </summary>
        private string GetXRefNames(List<MyXrefInformation> myXrefInformations)
        {
            string allxrefFiles = string.Empty;
            string parentName = string.Empty;

            foreach (var item in myXrefInformations)
            {
                if (item.DrawingPath != item.Path)
                {
                    if (item.ParentFilename != parentName)
                    {
                        if (string.IsNullOrEmpty(allxrefFiles))
                        {
                            allxrefFiles = item.ParentFilename + "##";
                        }
                        else
                        {
                            allxrefFiles = allxrefFiles + "|" + item.ParentFilename + "##";
                        }
                    }

                    allxrefFiles = allxrefFiles + item.Filename + "_#";
                    parentName = item.ParentFilename;
                }
            }

            if (!string.IsNullOrEmpty(allxrefFiles))
            {
                allxrefFiles = allxrefFiles + "|";
            }

            return allxrefFiles;
        }

        /// <summary>
        /// Returns at once and finishes loading in the background, so IsLoading signals when the
        /// lists are ready. First throws if no entry has DrawingPath equal to Path.
        /// </summary>
        public void Initialize(UploadFileDetail fileData, List<MyXrefInformation> myXrefInformation)
        {
            IsLoading = true;
            fileUploadData = fileData;
            var projectId = fileData.projectId;
            var folderId = fileData.folderId;
            mainFileData = myXrefInformation.Where(item => item.DrawingPath == item.Path).First();
            Task.Run(async () =>
            {
                // The privilege query starts before the revision query is awaited, so the two can
                // run concurrently. Result then blocks this background thread until privileges
                // arrive.
                var projectPrivilagesTask = GetProjectPrivilages(projectId);
                xRefRevisionList = await GetXRefRevisionData(projectId, folderId, GetXRefNames(myXrefInformation));

                var privillages = projectPrivilagesTask.Result;
                // List and property updates go through BeginInvoke because collections bound to
                // the view are being changed.
                BeginInvoke(() =>
                {
                    HasXrefUploadPrivilege = privillages.Contains(Convert.ToInt32(EProjectPrivillage.CanPublishxRefs));

                    XRefDataList.Clear();
                    foreach (var item in myXrefInformation)
                    {
                        if (item.DrawingPath != item.Path)
                        {
                            var viewModel = new XRefDataItemViewModel(item, false);
                            XRefDataList.Add(viewModel);
                        }
                    }

                    // The null-conditional check makes a failed revision lookup count the same as
                    // having no revisions.
                    IsRevisionUpload = xRefRevisionList?.Count > 0;
                    // SelectAll is set before UpdateSelectAll so that every row starts checked,
                    // and UpdateTableData then builds the revision tables from that full
                    // selection.
                    SelectAll = true;
                    // Publishing as a new revision is offered by default only when earlier
                    // revisions exist and the user may publish xrefs.
                    IsPublishAsNewRevision = IsRevisionUpload && HasXrefUploadPrivilege;
                    UpdateSelectAll();
                    UpdateTableData();
                    IsLoading = false;
                });
            });
        }

        /// <summary>
        /// Cascades a parent's checked state down through all descendants listed by name,
        /// depth-first. Matching is by Name, so every row with a listed name is updated. ToList
        /// takes a snapshot before the loop changes items.
        /// </summary>
        public void UpdateChildren(XRefDataItemViewModel parent)
        {
            if (parent != null)
            {
                if (parent.ChildrenNames?.Count() > 0)
                {
                    //For all children whose name is in childrenNames
                    foreach (var child in XRefDataList.Where(x => parent.ChildrenNames.Contains(x.Name)).ToList())
                    {
                        //Set to same as parent, then recurse into its children
                        child.IsChecked = parent.IsChecked;
                        UpdateChildren(child);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds both revision tables from the checked rows and then recomputes SelectAll. For
        /// file A with revision counters 2 and 5, the version table gets a single row A with 5. The
        /// tables are left untouched when this is not a revision upload.
        /// </summary>
        public void UpdateTableData()
        {
            if (isRevisionUpload)
            {
                var refRevisionList = xRefRevisionList.Where(item => XRefDataList.Any(selecteditem => selecteditem.IsChecked && selecteditem.FileName == item.FileName)).ToList();

                XRefRevisionDataList.Clear();
                XRefRevisionParentDataList.Clear();

                if (refRevisionList != null && refRevisionList.Count > 0)
                {
                    // Groups by file name and keeps the record with the highest Revision_Counter
                    // in each group.
                    var uniqueItems = refRevisionList.GroupBy(s => s.FileName).Select(g => g.OrderByDescending(s => s.Revision_Counter).First());

                    foreach (var uniqueItem in uniqueItems)
                    {
                        XRefRevisionDataList.Add(new XRefRevisionVO() { Filename = uniqueItem.FileName, RevisionCounter = uniqueItem.Revision_Counter });
                    }

                    // Within each file, keeps the first record for each distinct parent, giving
                    // one row per file and parent pair.
                    var parentItems = refRevisionList.GroupBy(s => s.FileName).SelectMany(g => g.GroupBy(s => s.ParentFilename).Select(t => t.First())).ToList();

                    foreach (var parentItem in parentItems)
                    {
                        XRefRevisionParentDataList.Add(new XRefRevisionParentVO()
                        {
                            Filename = parentItem.FileName,
                            ParentFilename = parentItem.ParentFilename
                        });
                    }
                }
            }

            // All returns true for an empty list, so a drawing without xrefs shows SelectAll as
            // checked.
            SelectAll = XRefDataList.All(item => item.IsChecked);
        }

        /// <summary>
        /// Pushes the header checkbox value onto every row; it does not cascade through
        /// UpdateChildren.
        /// </summary>
        public void UpdateSelectAll()
        {
            foreach (var item in XRefDataList)
            {
                item.IsChecked = SelectAll;
            }
        }

        /// <summary>
        /// In zip mode it packs every listed file into filePath. Otherwise it copies only the first
        /// listed file into the user data folder, overwriting any existing copy, and points
        /// filePath at that copy. Any exception deletes whatever exists at filePath and returns
        /// false.
        /// </summary>
        private bool CreateZipfile(ref string filePath, List<string> selectedFileList, bool isNeedToCreateZip = false)
        {
            var response = false;
            try
            {
                if (isNeedToCreateZip)
                {
                    response = ZipUtility.CreateZipWithDirectory(selectedFileList, filePath);
                }
                else
                {
                    var fileName = selectedFileList[0];
                    string userDataFolder = _webViewCallbackService.GetUserDataFolder();
                    var destFileName = Path.Combine(userDataFolder, Path.GetFileName(fileName));
                    File.Copy(fileName, destFileName, true);                    
                    filePath = destFileName;
                    response = true;
                }
            }
            catch (Exception)
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }

            return response;
        }

        /// <summary>
        /// Sorts each checked row into one of three cases. A new upload applies when revisions are
        /// off or the file has none. A new revision applies when publishing as new revision.
        /// Otherwise the row references the latest existing revision. Uploaded rows and referencing
        /// rows use separate counters, so each kind is numbered from 0. For checked A (new), B
        /// (existing) and C (new), A gets 0, C gets 1 and B gets existing index 0, giving
        /// totalXrefs 2 and totalExistingXrefs 1.
        /// </summary>
        private List<MultipartFormData> GetXRefRequestParamData(out List<string> selectedFileList)
        {
            selectedFileList = new List<string>();
            var multipartFormData = new List<MultipartFormData>();
            var docCount = 0;
            var existCount = 0;

            var finalFilelist = XRefDataList.Where(item => item.IsChecked).ToList();
            for (int i = 0; i < finalFilelist.Count; i++)
            {
                // Indices are captured as strings before the counters are incremented at the end
                // of a branch.
                var xrefFilesCount = docCount.ToString();
                var xrefExistFileCount = existCount.ToString();
                var selItem = finalFilelist.ElementAt(i);
                // Sorted newest first, so First later picks the highest Revision_Counter for this
                // file.
                var finalRefRevisionList = xRefRevisionList.Where(item => selItem.FileName == item.FileName).ToList().OrderByDescending(item => item.Revision_Counter);
                if (!IsRevisionUpload || finalRefRevisionList.Count() == 0)
                {
                    // FileInfo.Length throws if the xref file no longer exists on disk.
                    FileInfo fileInfo = new FileInfo(selItem.FilePath);
                    var fileSize = fileInfo.Length.ToString();
                    multipartFormData.Add(new MultipartFormData("docRefofXref" + xrefFilesCount, selItem.FileName + "_", false));
                    multipartFormData.Add(new MultipartFormData("xrefFilename" + xrefFilesCount, selItem.FileName, false));
                    multipartFormData.Add(new MultipartFormData("xrefFilePath" + xrefFilesCount, selItem.FilePath, false));
                    multipartFormData.Add(new MultipartFormData("mainParentofXref" + xrefFilesCount, selItem.ParentFile, false));
                    multipartFormData.Add(new MultipartFormData("immParentofXref" + xrefFilesCount, selItem.ImmParentFileName, false));
                    multipartFormData.Add(new MultipartFormData("xRefParentAndImmParent" + xrefFilesCount, selItem.ParentFile + "#" + selItem.ImmParentFileName + "|", false));
                    multipartFormData.Add(new MultipartFormData("fileSizeofXref" + xrefFilesCount, fileSize, false));
                    docCount++;
                    // Only rows that are uploaded go into the file list to be zipped; rows that
                    // reference an existing revision send identifiers only.
                    selectedFileList.Add(selItem.FilePath);
                }
                else if (IsPublishAsNewRevision)
                {
                    FileInfo fileInfo = new FileInfo(selItem.FilePath);
                    var fileSize = fileInfo.Length.ToString();
                    multipartFormData.Add(new MultipartFormData("docRefofXref" + xrefFilesCount, selItem.FileName + "_", false));
                    multipartFormData.Add(new MultipartFormData("xrefFilename" + xrefFilesCount, selItem.FileName, false));
                    multipartFormData.Add(new MultipartFormData("xrefFilePath" + xrefFilesCount, selItem.FilePath, false));
                    multipartFormData.Add(new MultipartFormData("mainParentofXref" + xrefFilesCount, selItem.ParentFile, false));
                    multipartFormData.Add(new MultipartFormData("immParentofXref" + xrefFilesCount, selItem.ImmParentFileName, false));
                    multipartFormData.Add(new MultipartFormData("xRefParentAndImmParent" + xrefFilesCount, selItem.ParentFile + "#" + selItem.ImmParentFileName + "|", false));
                    multipartFormData.Add(new MultipartFormData("fileSizeofXref" + xrefFilesCount, fileSize, false));
                    // Lists every earlier revision of the file as folder|parentRevision,revision,
                    // joined and ended with "#". For one revision this yields "F|P,R#".
                    var updateXrefParentFiles = string.Join("#", finalRefRevisionList.Select(item => item.FolderID.DeHashed() + "|" + item.ParentRevisionId.DeHashed() + "," + item.RevisionID.DeHashed()).ToList()) + "#";
                    multipartFormData.Add(new MultipartFormData("updateXrefParentFiles" + xrefFilesCount, updateXrefParentFiles, false));
                    docCount++;
                    selectedFileList.Add(selItem.FilePath);
                }
                else
                {
                    // The sequence is non-empty here because the first branch caught the
                    // zero-revision case.
                    var latestXRefRevision = finalRefRevisionList.First();
                    multipartFormData.Add(new MultipartFormData("xRefFilename" + xrefExistFileCount, selItem.FileName, false));
                    multipartFormData.Add(new MultipartFormData("xRefDocId" + xrefExistFileCount, latestXRefRevision.DocumentID.DeHashed(), false));
                    multipartFormData.Add(new MultipartFormData("xRefRevId" + xrefExistFileCount, latestXRefRevision.RevisionID.DeHashed(), false));
                    multipartFormData.Add(new MultipartFormData("mainParentofXref" + xrefExistFileCount, selItem.ParentFile, false));
                    // When the immediate parent differs from the main parent, the latest
                    // revision's stored ImmParentRevId is sent in place of the immediate parent's
                    // file name.
                    if (selItem.ParentFile == selItem.ImmParentFileName)
                    {
                        multipartFormData.Add(new MultipartFormData("xRefParentAndImmParent" + xrefExistFileCount, selItem.ParentFile + "#" + selItem.ImmParentFileName + "|", false));
                    }
                    else
                    {
                        multipartFormData.Add(new MultipartFormData("xRefParentAndImmParent" + xrefExistFileCount, selItem.ParentFile + "#" + latestXRefRevision.ImmParentRevId.DeHashed() + "|", false));
                    }
                    existCount++;
                }
            }

            // Total fields are added only when at least one row of that kind exists.
            if (docCount > 0)
            {
                multipartFormData.Add(new MultipartFormData("totalXrefs", docCount.ToString(), false));
            }
            if (existCount > 0)
            {
                multipartFormData.Add(new MultipartFormData("totalExistingXrefs", existCount.ToString(), false));
            }

            return multipartFormData;
        }


        /// <summary>
        /// Builds the complete upload request, with the xref fields appended at the end. It returns
        /// an empty list when packing or copying fails. hasXRef reports whether a zip was built.
        /// </summary>
        public List<MultipartFormData> GetRequestParamData(string userSessionId, ref bool hasXRef, string tempFileZipPath = "", string zipFileName = "")
        {
            hasXRef = false;
            // Starts as the temporary zip path; CreateZipfile redirects it to the copied file when
            // no zip is needed.
            string filePath = SeldedexConstant.AutocadXrefTempZipPath;
            bool isAttributeFillUp = true;
            var projectId = fileUploadData.projectId;
            var folderId = fileUploadData.folderId;
            List<string> selectedFileList = new List<string>();
            var xrefFormData = GetXRefRequestParamData(out selectedFileList);
            // The main drawing is added last, after the xref files chosen for upload.
            selectedFileList.Add(mainFileData.Path);
            // A zip is needed when any xref file is uploaded or any xref field exists. Even a
            // selection that only references existing revisions gets zipped. Only a drawing with
            // no checked xrefs is sent as a plain copy.
            var isZipCreatingRequired = selectedFileList.Count > 1 || xrefFormData.Count > 0;

            List<MultipartFormData> multipartFormData = new List<MultipartFormData>();

            if (CreateZipfile(ref filePath, selectedFileList, isZipCreatingRequired))
            {
                // Both temporary zip values must be non-empty for either to be sent.
                if (tempFileZipPath != "" && zipFileName != "")
                {
                    multipartFormData.Add(new MultipartFormData("tempZipFilePath", tempFileZipPath, false));
                    multipartFormData.Add(new MultipartFormData("zipFileName", zipFileName, false));
                }
                multipartFormData.Add(new MultipartFormData("projId", projectId, false));
                multipartFormData.Add(new MultipartFormData("subject", "", false));
                multipartFormData.Add(new MultipartFormData("isSingleThreadUpload", "no", false));
                multipartFormData.Add(new MultipartFormData("temp_file_name", Path.GetFileName(mainFileData.Path), false));
                multipartFormData.Add(new MultipartFormData("isSmartObject", "false", false));
                multipartFormData.Add(new MultipartFormData("clientASessionId", userSessionId, false));
                multipartFormData.Add(new MultipartFormData("folderId", folderId, false));
                multipartFormData.Add(new MultipartFormData("totalFiles", "1", false));
                multipartFormData.Add(new MultipartFormData("isAttributesFillup", isAttributeFillUp.ToString().ToLower(), false));
                multipartFormData.Add(new MultipartFormData("isAutoCheckout", "false", false));
                multipartFormData.Add(new MultipartFormData("isZipContent_0", "true", false));

                // Zip-specific fields are sent only in zip mode; filePath then names the archive
                // whose size is reported.
                if (isZipCreatingRequired)
                {
                    hasXRef = true;
                    multipartFormData.Add(new MultipartFormData("zip_file_name", Path.GetFileName(filePath), false));
                    FileInfo fileInfo = new FileInfo(filePath);
                    multipartFormData.Add(new MultipartFormData("zip_file_size", fileInfo.Length.ToString(), false));
                    var filesHaveXrefs = Path.GetFileName(mainFileData.Path);
                    multipartFormData.Add(new MultipartFormData("filesHaveXrefs", filesHaveXrefs + "#", false));
                    multipartFormData.Add(new MultipartFormData("docRef_0", mainFileData.Name, false));
                    multipartFormData.Add(new MultipartFormData("upFile0", mainFileData.Path.Replace("\\", "/"), false));
                }

                // Metadata for the main drawing only: its name, size, checksum and the upload
                // details passed to Initialize, serialized to JSON for the "extra" field.
                var dynamicObj = new
                {
                    FileName = new List<string>() { mainFileData.Filename },
                    FileSize = new List<string>() { new FileInfo(mainFileData.Path).Length.ToString() },
                    FileHash = new Dictionary<string, string>() { { mainFileData.Filename, Utils.GetFileChecksum(mainFileData.Path, Utils.GetHashAlgorithm()) } },
                    filesAttributeList = new List<UploadFileDetail>() { fileUploadData },
                    selectedDistGroups = "",
                    selectedDistOrgs = new List<object>(),
                    selectedDistRoles = new List<object>(),
                    selectedDistUsers = new List<object>(),
                    tempId = 0
                };

                string xmlString = JsonConvert.SerializeObject(dynamicObj);
                // This is the only entry built with the flag set to true, and it carries filePath,
                // the zip or the copied drawing.
                multipartFormData.Add(new MultipartFormData("application/xml", filePath, true));
                multipartFormData.Add(new MultipartFormData("extra", xmlString, false));
                multipartFormData.AddRange(xrefFormData);
            }
            
            return multipartFormData;
        }

    }
}
