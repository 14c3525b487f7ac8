/*
 * Declares what a web view model must provide: bindable Url and Script, the page model, script
 * calls into the page, logout, reload and asynchronous setup with a callback service.
 */
using ElviDor.Interfaces;
using ElviDor.Models;
using System.Threading.Tasks;

namespace ElviDor.ViewModels
{
    public abstract class BaseWebViewModel : BaseViewModel
    {
        public abstract string Url { get; set; }
        public abstract string Script { get; set; }
        public abstract SeldedexWebViewPageModel WebPageModel { get; set; }
        public abstract void ExecuteScriptFunctionAsync(string methodName, string appInfo, bool isSynchronous = false);
        public abstract void DoLogout(string undefined);
        public abstract Task Initialize(IWebViewCallbackService webViewCallbackService);
        public abstract void Reload();
    }
}
