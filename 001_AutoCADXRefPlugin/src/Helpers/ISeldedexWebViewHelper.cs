/*
 * Gives access to a web view, its view model, and the feature, callback and API services, with
 * Initialise and Destroy bracketing their setup and teardown.
 */
using ElviDor.Interfaces;
using ElviDor.ViewModels;
using ElviDor.Views;

namespace ElviDor.Helpers
{
    public interface ISeldedexWebViewHelper
    {
        SeldedexWebView GetWebView { get; }
        SeldedexWebViewModel GetWebViewModel { get; }
        IFeatureService GetFeatureService { get; }
        IWebViewCallbackService GetWebViewCallbackService { get; }
        ISeldedexAPIService GetSeldedexAPIService { get; }
        void Initialise();
        void Destroy();
    }
}
