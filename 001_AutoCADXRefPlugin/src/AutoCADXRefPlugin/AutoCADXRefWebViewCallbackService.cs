/*
 * Connects the plugin's web page to AutoCAD. getInitialUploadDetails sends the saved drawing's
 * name, size and path to the page and keeps them in currentFileInfo, which uploadAttributesData
 * later passes to ShowXRefData, so it has to run first. ShowXRefData validates the upload, gathers
 * the xref list, lets the user choose files when there is more than one, uploads, and reports the
 * outcome to the page. The page is reloaded when the active drawing changes while a session
 * exists.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Managers;
using ElviDor.Models;
using ElviDor.Services;
using ElviDor.Utility;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace AutoCADXRefPlugin
{
  [ComVisible(true)]
  public class AutoCADXRefWebViewCallbackService : AWebViewCallbackService
  {
    /// <summary>
    /// Set only by getInitialUploadDetails; while it is null, ShowXRefData reports "cancelled".
    /// </summary>
    private CurrentFileInfo currentFileInfo;
    private readonly IFeatureService _featureHandler;
    private readonly ISeldedexAPIService _apiService;
    private readonly IWebViewCallbackService _webViewCallbackService;
    public AutoCADXRefWebViewCallbackService(IFeatureService featureHandler, ISeldedexAPIService apiService)
      : base(featureHandler, apiService)
    {
      _featureHandler = featureHandler;
      _apiService = apiService;
      // Removing the handler before adding it keeps this instance from being subscribed twice.
      _featureHandler.ActiveDocumentChanged -= OnActiveDocumentChanged;
      _featureHandler.ActiveDocumentChanged += OnActiveDocumentChanged;
      // The dialog receives this instance through its interface.
      _webViewCallbackService = this;
    }

    private void OnActiveDocumentChanged(object sender, EventArgs e)
    {
      if (SeldedexManager.Instance.User?.SessionId != null)
        WebViewModel.Reload();
    }

    /// <summary>
    /// Returns "true" only when the drawing is saved and its file exists on disk. An unsaved
    /// drawing triggers a prompt on the web view's thread, and a saved but missing file returns
    /// "false" without a message.
    /// </summary>
    public override string getInitialUploadDetails(string undefined)
    {
      bool isFileOpen = false;
      if (_featureHandler != null)
      {
        if (_featureHandler.IsCurrentFileSaved())
        {
          string fileName;
          string fileFullPath = _featureHandler.GetCurrentFileDetail();
          if (File.Exists(fileFullPath))
          {
            fileName = Path.GetFileName(fileFullPath);
            FileInfo fileInfo = new FileInfo(fileFullPath);
            currentFileInfo = new CurrentFileInfo()
            {
              fileName = fileName,
              fileSize = fileInfo.Length,
              disableSecondoryFileToggle = false,
              hasExportUtility = false,
              filePath = fileFullPath
            };

            WebViewModel?.ExecuteScriptFunctionAsync("getCurrentFileInfo", JsonConvert.SerializeObject(currentFileInfo));
            isFileOpen = true;
          }
        }
        else
        {
          try
          {
            WebViewModel?.InvokeAsync(() =>
            {
              MessageBoxUtility.ShowMessage(message: "You have not saved the file yet. Kindly first save the file.", title: "xRef Export");
            });
          }
          catch
          { }
        }
      }

      return isFileOpen.ToString().ToLower();
    }

    public override bool disablePluginSecondoryFileSelection(string undefined)
    {
      return false;
    }

    public override void uploadAttributesData(string message)
    {
      ShowXRefData(SelectedProject, currentFileInfo, message);
    }

    /// <summary>
    /// The host entry is its own immediate parent. Starting from it, each entry named among a
    /// parent's ChildrenNames gets that parent's file name, and the step repeats from that child
    /// downward.
    /// </summary>
    public List<MyXrefInformation> GetXrefInformationList()
    {
      if (_featureHandler != null)
      {
        List<MyXrefInformation> myXrefInformations = _featureHandler.GetCurrentDocumentXRefDetails();
        if (myXrefInformations != null && myXrefInformations.Count > 0)
        {

          myXrefInformations[0].ImmParentFileName = myXrefInformations[0].Filename;

          SetParentNameInList(myXrefInformations[0], ref myXrefInformations);

        }
        return myXrefInformations;
      }

      return null;
    }

    private void SetParentNameInList(MyXrefInformation parent, ref List<MyXrefInformation> myXrefInformations)
    {
      if (parent != null)
      {
        if (parent.ChildrenNames?.Count() > 0)
        {
          // Matching is by Name, so every entry with a listed name gets the same parent.
          foreach (MyXrefInformation childElement in myXrefInformations.Where(x => parent.ChildrenNames.Contains(x.Name)).ToList())
          {
            childElement.ImmParentFileName = parent.Filename;
            SetParentNameInList(childElement, ref myXrefInformations);            
          }
        }
      }
      
    }

    public override void setRevitUploadWithoutTypePropertyJsonValue(string message)
    {

    }

    /// <summary>
    /// The status starts as "cancelled"; it becomes "failure" on parse errors, exceptions,
    /// validation errors without data, or uploads that do not start, and "success" when the server
    /// callback reports no exception. The value sent to the page is the one held when the final
    /// script call runs. Any exception thrown outside the inner try is swallowed.
    /// </summary>
    public void ShowXRefData(SelectedItem projectItem, CurrentFileInfo currentFileInfo, string fileData)
    {
      try
      {
        string uploadStatus = "cancelled";
        string uploadFileName = "";
        string uploadMessage = "";
        if (projectItem != null && currentFileInfo != null && !string.IsNullOrEmpty(fileData))
        {
          try
          {
            UploadFileDetail uploadFileDetail = ParserHelper.ParseUploadFileData(fileData);
            if (uploadFileDetail != null)
            {
              var projectId = uploadFileDetail.projectId;
              var folderId = uploadFileDetail.folderId;
              var tempZipFilePath = uploadFileDetail.tempZipFilePath;
              var zipFileName = uploadFileDetail.zipFileName;
              ApiService.UploadEventValidation(projectItem.dataCenterId.ToString(), projectId, folderId, uploadFileDetail, (valData, valExcep) =>
              {
                // Proceeds only when validation raised no exception and returned no problem items.
                if (valExcep == null && valData?.Count == 0)
                {
                  var xrefModelList = GetXrefInformationList();
                  if (xrefModelList.Count > 0)
                  {
                    bool proceedUpload = true;
                    ManageXRefDialog manageXRefDialog = new ManageXRefDialog(_apiService, _webViewCallbackService, uploadFileDetail, xrefModelList);
                    // A list with a single entry, the host alone, uploads without showing the
                    // dialog.
                    if (xrefModelList.Count > 1)
                    {
                      manageXRefDialog.ShowDialog();
                      proceedUpload = manageXRefDialog.DialogResult.GetValueOrDefault();
                    }
                    if (proceedUpload)
                    {
                      // Set before preparing the data, so a false result here or a failed server
                      // call leaves "failure".
                      uploadStatus = "failure";
                      if (manageXRefDialog.UploadDataList(out bool isZipUpload, out List<MultipartFormData> formDataList, tempZipFilePath, zipFileName))
                      {
                        ApiService.UploadFileToServer(projectItem.dataCenterId.ToString(), projectId, isZipUpload, formDataList, (obj, excep) =>
                        {
                          if (excep == null)
                          {
                            uploadStatus = "success";
                          }
                        });
                      }
                    }
                  }
                }
                else
                {
                  if (valData?.Count > 0)
                  {
                    // Only the first problem item is shown; the status stays "cancelled" in this
                    // branch.
                    var jsonObject = (valData[0] as Newtonsoft.Json.Linq.JObject).ToObject<Dictionary<string, object>>();

                    uploadFileName = jsonObject["fileName"].ToString();
                    uploadMessage = jsonObject["messageString"].ToString();
                    MessageBoxUtility.ShowMessage($"File Name: {uploadFileName}\n\nFailure Reason:\n{uploadMessage}", "Upload Error");

                  }
                  else
                  {
                    uploadStatus = "failure";
                  }
                }
              });
            }
            else
            {
              uploadStatus = "failure";
              uploadMessage = "Upload file detail parsing issue";
            }
          }
          catch (Exception)
          {
            uploadStatus = "failure";
          }
        }

        WebViewModel?.ExecuteScriptFunctionAsync("onSuccessfulModelUpload", ParserHelper.UploadFileStatus(uploadStatus, uploadFileName, uploadMessage));
      }
      catch (Exception)
      {

      }
    }
  }
}
