/*
 * Drives a WebView2 page through bindable Url and Script properties and three commands fired on
 * initialization, navigation and DOM load. Initialize must run first: it fetches the latest plugin
 * version, links the callback service back to this model and creates WebPageModel on the UI
 * dispatcher. Login state, cookies and the last page source live in SeldedexManager.Instance.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Managers;
using ElviDor.Models;
using ElviDor.Utility;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ElviDor.ViewModels
{
    public class SeldedexWebViewModel : BaseWebViewModel
    {
        private SeldedexWebViewPageModel _webPage;
        private ISeldedexAPIService seldedexAPIService = null;
        private string _url;
        private string _script;

        public ICommand WebViewInitializeCommand { get; }
        public ICommand WebViewNavigationCommand { get; }
        public ICommand WebViewDomContentCommand { get; }

        public SeldedexWebViewModel(ISeldedexAPIService seldedexAPIService)
        {
            // The navigation command expects a List<CoreWebView2Cookie> parameter, and the DOM
            // command a value whose text is later reused as Url; a parameter of another type makes
            // the cast throw.
            WebViewInitializeCommand = new SeldedexCommand(p =>
            {
                WebViewInitialized();
            });

            WebViewNavigationCommand = new SeldedexCommand(p =>
            {
                WebViewNavigation((List<CoreWebView2Cookie>)p);
            });

            WebViewDomContentCommand = new SeldedexCommand(p =>
            {
                WebViewDomContent(p.ToString());
            });
            this.seldedexAPIService = seldedexAPIService;
        }

        /// <summary>
        /// On the UI dispatcher, a logged-in user returns to the last recorded page; otherwise the
        /// login page loads and the update check starts on a background thread.
        /// </summary>
        private void WebViewInitialized()
        {
            BeginInvoke(() =>
            {
                if (SeldedexManager.Instance.User != null)
                {
                    Url = SeldedexManager.Instance.CurruntSource;
                }
                else
                {
                    Url = UriHelper.LoginUrl();
                    Task.Run(() => UpdatePlugin(true));
                }
            });
        }

        private void WebViewNavigation(List<CoreWebView2Cookie> cookies)
        {
            BeginInvoke(() =>
            {
                SeldedexManager.Instance.Cookies = cookies;
            });
        }

        /// <summary>
        /// Records the loaded page as the one to return to, then sends app data to the page;
        /// WebPageModel must already be set by Initialize.
        /// </summary>
        private void WebViewDomContent(string p)
        {
            SeldedexManager.Instance.CurruntSource = p;
            ExecuteScriptFunctionAsync("setAppName", WebPageModel.WebViewCallbackService.getPluginAppData(""));
        }

        private async Task UpdatePlugin(bool update)
        {
            // A CompareTo result below zero means the installed version is older than
            // LatestVersion; an equal or newer version sends nothing.
            if (Utils.GetInstalledPluginVersion().CompareTo(SeldedexManager.Instance.LatestVersion) < 0)
            {
                var appInfo = WebPageModel.WebViewCallbackService.getPluginAppData("");
                await Task.Delay(4000);
                ExecuteScriptFunctionAsync("setAppName", appInfo);
                if (update)
                {
                    ExecuteScriptFunctionAsync("updateCBimPlugin", appInfo);
                }
            }
        }

        public override string Url
        {
            get => _url;
            set
            {
                // Notifies only on a real change, which is why DoLogout and Reload clear the field
                // first.
                if (_url != value)
                { 
                    _url = value; 
                    OnPropertyChanged(nameof(Url)); 
                }
            }
        }

        public override string Script
        {
            get => _script;
            set
            {
                if (_script != value)
                {
                    _script = value;
                    OnPropertyChanged(nameof(Script));
                }
            }
        }

        public override SeldedexWebViewPageModel WebPageModel
        {
            get => _webPage;
            set
            {
                if (_webPage != value)
                {
                    _webPage = value;
                    OnPropertyChanged(nameof(WebPageModel));
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool: it requests the latest version with a callback that stores it
        /// or shows an error, points the callback service at this model, and then builds
        /// WebPageModel through the dispatcher.
        /// </summary>
        public override async Task Initialize(IWebViewCallbackService webViewCallbackService)
        {
            await Task.Run(() =>
            {
                var productName = webViewCallbackService.GetProductName();
                seldedexAPIService.GetLatestPluginVersion(productName, (downloadUrl, vers, excp) =>
                {
                    if (excp == null)
                    {
                        SeldedexManager.Instance.LatestVersion = vers;
                        SeldedexManager.Instance.LatestVersionDownloadUrl = downloadUrl;
                    }
                    else
                    {
                        MessageBoxUtility.ShowMessage("APIs failed to get the latest version information", "Error");
                    }
                });
                webViewCallbackService.WebViewModel = this;
                BeginInvoke(() =>
                {
                    var dataFolder = webViewCallbackService.GetUserDataFolder();
                    WebPageModel = new SeldedexWebViewPageModel()
                    {
                        WebViewCallbackService = webViewCallbackService,
                        UserDataFolder = dataFolder,
                        WebViewCookies = SeldedexManager.Instance.Cookies,
                    };
                });
            });            
        }

        /// <summary>
        /// Script is cleared before being set so that the same call made twice still raises
        /// PropertyChanged, as with two setAppName calls carrying equal data. With isSynchronous
        /// the caller blocks until the dispatcher has applied it; otherwise the call is queued.
        /// </summary>
        public override void ExecuteScriptFunctionAsync(string methodName, string paramData, bool isSynchronous = false)
        {
            if (isSynchronous)
            {
                Invoke(() =>
                {
                    Script = "";
                    Script = Utils.GetJSScriptData(methodName, paramData);
                });
            }
            else
            {
                InvokeAsync(() =>
                {
                    Script = "";
                    Script = Utils.GetJSScriptData(methodName, paramData);
                });
            }            
        }

        public override void DoLogout(string undefined)
        {
            BeginInvoke(() =>
            {
                // Writing the field directly makes the next Url assignment a change even if the
                // login page is already loaded, so PropertyChanged fires.
                _url = "";
                Url = UriHelper.LoginUrl();
            });
        }

        /// <summary>
        /// Clears the URL for the same reason, then repeats the initialization choice between the
        /// last page and the login page.
        /// </summary>
        public override void Reload()
        {
            _url = "";
            WebViewInitialized();
        }

        ~SeldedexWebViewModel()
        {
            Url = "";
            Script = "";
            WebPageModel = null;
        }
    }
}
