/*
 * Keeps the injected feature and callback services and creates, exposes and drops one web view
 * together with its view model. Initialise builds the view model from the callback service's API
 * service and wraps it in the view. It then starts the model's Initialize on a thread-pool task
 * without awaiting it, so the view exists before initialisation has finished. Any exception from
 * that task is not observed here.
 */
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using ElviDor.ViewModels;
using ElviDor.Views;
using ElviDor.Interfaces;

namespace ElviDor.Helpers
{
    public class SeldedexWebViewHelper : ISeldedexWebViewHelper
    {
        private readonly IFeatureService featureService;
        private readonly IWebViewCallbackService webViewCallbackService;
        private SeldedexWebViewModel webViewModel;
        private SeldedexWebView seldedexWebView;
        public SeldedexWebViewHelper(IFeatureService featureService, IWebViewCallbackService webViewCallbackService)
        {
            this.featureService = featureService;
            this.webViewCallbackService = webViewCallbackService;
        }
        /// <summary>
        /// Null before Initialise runs and again after Destroy, as is GetWebViewModel.
        /// </summary>
        public SeldedexWebView GetWebView => seldedexWebView;

        public SeldedexWebViewModel GetWebViewModel => webViewModel;

        public IFeatureService GetFeatureService => featureService;

        public IWebViewCallbackService GetWebViewCallbackService => webViewCallbackService;

        public ISeldedexAPIService GetSeldedexAPIService => webViewCallbackService.ApiService;

        public void Initialise()
        {
            webViewModel = new SeldedexWebViewModel(webViewCallbackService.ApiService);
            seldedexWebView = new SeldedexWebView(webViewModel);
            // The discarded task means Initialise returns immediately, and callers cannot tell
            // when the model is ready.
            _ = Task.Run(() => webViewModel.Initialize(webViewCallbackService));
        }

        /// <summary>
        /// Only clears the references; a later Initialise builds new instances.
        /// </summary>
        public void Destroy()
        {
            webViewModel = null;
            seldedexWebView = null;
        }
    }
}
