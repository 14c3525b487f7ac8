/*
 * Defines the object that page script calls into once it is registered as a WebView2 host object.
 * Script invokes each method by name. Every method takes at most one parameter, a string, and
 * returns nothing, a string or a bool, so data crosses as single string values. Several methods
 * name that string undefined.
 */
using System.Runtime.InteropServices;

using ElviDor.Models;
using ElviDor.ViewModels;

namespace ElviDor.Interfaces
{
    /// <summary>
    /// WebView2 host objects must be visible to COM, and this attribute exposes the interface's
    /// members to page script.
    /// </summary>
    [ComVisible(true)]
    public interface IWebViewCallbackService
    {
        ISeldedexAPIService ApiService { get; }

        BaseWebViewModel WebViewModel { get; set; }

        SelectedItem SelectedProject { get; set; }

        void OnLoginSuccess(string message);
        void initialJspGlobal(string jsData);
        void logout(string undefined);
        string getInitialUploadDetails(string undefined);
        void setCurrentDcData(string message);

        bool disablePluginSecondoryFileSelection(string undefined);

        void uploadAttributesData(string message);
        string getPluginAppData(string undefined);

        void startCBimPluginUpdate(string undefined);
        void setRevitUploadWithoutTypePropertyJsonValue(string message);
        void projectModelChanged(string undefined);
        void redirectToHelpWindow(string undefined);
        void downloadNWCExportUtility(string undefined);
        void OpenExternalUrl(string message);
        void startDownload(string message);
        void stopDownload(string message);
        string getDownloadStatus(string message);
        void openFiles(string message);
        void closeFiles(string message);
        void ResetToDefaultState(string message);
        void RenderView(string message);
        string CaptureView(string undefined);
        string GetUserDataFolder();
        string GetProductName();
        bool isModelLoadedIntoViewer(string undefined);
    }
}
