/*
 * Provides the shared part of a COM-visible callback object for an embedded web page; most methods
 * take one string, often unused, and return nothing, a bool or a string. Derived classes must
 * supply the abstract upload callbacks and may override the empty virtual ones. Shared state lives
 * in SeldedexManager.Instance and UriHelper.dCUriManager. Results go back to the page through
 * WebViewModel.ExecuteScriptFunctionAsync, so those pushes reach the page only after WebViewModel
 * is set, as SeldedexWebViewModel.Initialize does.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Managers;
using ElviDor.Models;
using ElviDor.ViewModels;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ElviDor.Services
{
    /// <summary>
    /// AWebViewCallbackService class should be inherited and below API should be defined
    /// IWebViewCallbackService implementation
    /// </summary>
    [ComVisible(true)]
    public abstract class AWebViewCallbackService : IWebViewCallbackService
    {
        #region Constants
        public static class KnownFolder
        {
            public static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        }
        #endregion

        #region DllImports
        /// <summary>
        /// Resolves the path of the known folder identified by rfid; startCBimPluginUpdate uses
        /// only the out path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out string pszPath);
        #endregion

        #region Private variables
        private readonly IFeatureService featureService = null;
        private readonly ISeldedexAPIService apiService = null;
        #endregion

        #region Properties
        public ISeldedexAPIService ApiService { get { return apiService; } }
        public BaseWebViewModel WebViewModel { get; set; }
        public SelectedItem SelectedProject { get; set; }
        #endregion

        #region Constructor
        public AWebViewCallbackService(IFeatureService featureService, ISeldedexAPIService apiService)
        {
            this.featureService = featureService;
            this.apiService = apiService;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Opens a path or URL with the shell's default handler; any failure to start is swallowed,
        /// so callers get no signal.
        /// </summary>
        protected void OpenExternalFile(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch
            {
                // Ignore
            }
        }
        #endregion

        #region IWebViewCallbackService
        public abstract string getInitialUploadDetails(string undefined);

        public abstract bool disablePluginSecondoryFileSelection(string undefined);

        /// <summary>
        /// Returns a JSON object with appName from the feature service and envName from
        /// SeldedexConstant, such as {"appName":"X","envName":"Y"}; the argument is ignored.
        /// </summary>
        public string getPluginAppData(string undefined)
        {
            dynamic appData = new ExpandoObject();
            appData.appName = featureService.GetProductName();
            appData.envName = SeldedexConstant.GetEnvironment;
            return JsonConvert.SerializeObject(appData);
        }

        public abstract void uploadAttributesData(string message);

        public abstract void setRevitUploadWithoutTypePropertyJsonValue(string message);

        /// <summary>
        /// As an async void method, it hands control back to the caller at the first await, and any
        /// exception after that is not returned to the caller.
        /// </summary>
        public async void startCBimPluginUpdate(string undefined)
        {
            var isAutoUpdateAppAlreadyRunning = false;
            // If an AutoUpdatePlugin process is already running (matched case-insensitively), the
            // page is told the download is at 100 and nothing new is started.
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName.ToLower() == "autoupdateplugin")
                {
                    isAutoUpdateAppAlreadyRunning = true;
                    break;
                }
            }
            if (isAutoUpdateAppAlreadyRunning)
            {
                string progressData = "{ \"downloadProgress\": \"100\"}";
                WebViewModel?.ExecuteScriptFunctionAsync("onPluginDownloadProcess", progressData, true);
            }
            else
            {
                string downloadsFolder;
                SHGetKnownFolderPath(KnownFolder.Downloads, 0, IntPtr.Zero, out downloadsFolder);

                // Removes any earlier download with the same file name, taken from the last path
                // segment of LatestVersionDownloadUrl, from the user's Downloads folder.
                var downloadFile = downloadsFolder + "\\" + Path.GetFileName(SeldedexManager.Instance.LatestVersionDownloadUrl);
                if (File.Exists(downloadFile))
                {
                    File.Delete(downloadFile);
                }

                string myFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string progressTxtPath = myFolder + "\\downloadprogress.txt";
                string autoUpdateExecutable = myFolder + "\\AutoUpdatePlugin.exe";
                // The updater and its progress file sit beside this assembly; if the executable is
                // missing, nothing is started and no progress is reported.
                if (File.Exists(autoUpdateExecutable))
                {
                    var fileName = SeldedexManager.Instance.LatestVersionDownloadUrl.Split('/').Last();
                    var updater = Process.Start(autoUpdateExecutable, UriHelper.GetAutoUpdate(fileName));
                    var progress = "";
                    var previousProgress = "";
                    // The loop runs only if the progress file exists after this two-second wait,
                    // and it then polls the file every half second.
                    await Task.Delay(2000);
                    while (File.Exists(progressTxtPath))
                    {
                        // Read once more after the updater ends, then stop: it reports no more
                        var updaterEnded = updater.HasExited;
                        try
                        {
                            progress = File.ReadAllText(progressTxtPath);
                            // Only changed values are pushed; for example, reads of 40, 40 and 55
                            // send 40 and then 55. A failed read, such as while the updater holds
                            // the file, is skipped and retried.
                            if (previousProgress != progress)
                            {
                                string progressData = "{ \"downloadProgress\": \"" + progress + "\"}";
                                WebViewModel?.ExecuteScriptFunctionAsync("onPluginDownloadProcess", progressData, true);
                            }
                            previousProgress = progress;
                        }
                        catch (Exception)
                        {
                            previousProgress = progress;
                        }
                        // A value of exactly 100 ends polling and deletes the file, so a later run
                        // does not read a leftover 100 at once.
                        if (progress == "100")
                        {
                            File.Delete(progressTxtPath);
                            break;
                        }
                        if (updaterEnded)
                        {
                            break;
                        }
                        await Task.Delay(500);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the page's global data to the URI manager only when it is non-empty and a user is
        /// logged in; otherwise it is dropped.
        /// </summary>
        public void initialJspGlobal(string jsData)
        {
            if (!string.IsNullOrEmpty(jsData) && SeldedexManager.Instance.User != null)
            {
                UriHelper.dCUriManager?.SetInitJspGlobal(jsData);
            }
        }

        /// <summary>
        /// Clears the session singleton and URI data before asking the view model to load the login
        /// page, so the reloaded page finds no user.
        /// </summary>
        public virtual void logout(string undefined)
        {
            SeldedexManager.Instance.Destroy();
            UriHelper.dCUriManager?.ClearData();
            WebViewModel?.DoLogout(undefined); //Retrigger the login procedure if load the fresh login page
        }

        /// <summary>
        /// SelectedProject changes only when the message parses; a failed parse keeps the previous
        /// selection.
        /// </summary>
        public void setCurrentDcData(string message)
        {
            if (ParserHelper.ParseDataCenterData(message, out var dcData))
            {
                this.SelectedProject = dcData;
            }
        }

        public string GetUserDataFolder()
        {
            return featureService.GetUserDataFolder();
        }

        public string GetProductName()
        {
            return featureService.GetProductName();
        }

        /// <summary>
        /// The user is stored only when the login message parses; otherwise any existing user
        /// stays.
        /// </summary>
        public virtual void OnLoginSuccess(string message)
        {
            if (ParserHelper.ParseLoginResponse(message, out var user))
            {
                SeldedexManager.Instance.User = user;
            }
        }

        public virtual void projectModelChanged(string undefined)
        {
            
        }

        public virtual void redirectToHelpWindow(string undefined)
        {

        }

        public virtual void downloadNWCExportUtility(string undefined)
        {

        }

        /// <summary>
        /// Only absolute http or https URIs reach the shell; for example, C:\tools\a.exe parses as
        /// a file URI and is ignored, as is any relative string.
        /// </summary>
        public void OpenExternalUrl(string message)
        {
            if (Uri.TryCreate(message, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                OpenExternalFile(uri.AbsoluteUri);
            }
        }

        public virtual void startDownload(string message)
        {

        }

        public virtual void stopDownload(string message)
        {

        }

        public virtual string getDownloadStatus(string message)
        {
            return message;
        }

        public virtual void openFiles(string message)
        {
            
        }

        public virtual void closeFiles(string message)
        {
		
        }

        public virtual void ResetToDefaultState(string message)
        {

        }
        
        public virtual void RenderView(string message)
        {

        }

        /// <summary>
        /// These defaults report no capture and no loaded model.
        /// </summary>
        public virtual string CaptureView(string undefined)
        {
            return string.Empty;
        }

        public virtual bool isModelLoadedIntoViewer(string undefined)
        {
            return false;
        }
        #endregion
    }
}
