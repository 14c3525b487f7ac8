/*
 * Drives the WebView2 lifecycle for a page model. Binding ViewPageModel creates an environment on
 * the model's user data folder and starts initialising the control. On success, the behaviour
 * hooks the navigation and DOM events, applies settings, exposes the model's callback service to
 * page script, adds the model's cookies and runs OnWebViewInitialized. From then on, each DOM load
 * passes the current Source to OnWebViewDomContent, and each finished navigation passes that
 * page's cookies to OnNavigationCompleted. Each command is optional and is skipped when unset or
 * when CanExecute refuses.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

using ElviDor.Models;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Xaml.Behaviors;


namespace ElviDor.Behaviours
{
    public class SeldedexWebViewInitializeBehavior : Behavior<WebView2>
    {
        #region Properties
        /// <summary>
        /// Optional command run after each navigation. Its parameter is the cookie list for the
        /// current Source, or null when no core exists.
        /// </summary>
        public static readonly DependencyProperty OnNavigationCompletedProperty =
                DependencyProperty.Register(nameof(OnNavigationCompleted), typeof(ICommand), typeof(SeldedexWebViewInitializeBehavior),
                                            new PropertyMetadata(null));

        public static readonly DependencyProperty OnWebViewInitializedProperty =
                    DependencyProperty.Register(nameof(OnWebViewInitialized), typeof(ICommand), typeof(SeldedexWebViewInitializeBehavior),
                                                new PropertyMetadata(null));

        public static readonly DependencyProperty OnWebViewDomContentProperty =
                    DependencyProperty.Register(nameof(OnWebViewDomContent), typeof(ICommand), typeof(SeldedexWebViewInitializeBehavior),
                                                new PropertyMetadata(null));

        /// <summary>
        /// Setting this property is what starts initialisation, through OnInitialize. The
        /// completion handler then reads UserDataFolder, WebViewCallbackService and WebViewCookies
        /// from it, so all three need to be set by then.
        /// </summary>
        public static readonly DependencyProperty ViewPageModelProperty =
                    DependencyProperty.Register(nameof(ViewPageModel), typeof(SeldedexWebViewPageModel), typeof(SeldedexWebViewInitializeBehavior),
                                                new PropertyMetadata(null, OnInitialize));

        public ICommand OnNavigationCompleted
        {
            get => (ICommand)GetValue(OnNavigationCompletedProperty);
            set => SetValue(OnNavigationCompletedProperty, value);
        }

        public ICommand OnWebViewInitialized
        {
            get => (ICommand)GetValue(OnWebViewInitializedProperty);
            set => SetValue(OnWebViewInitializedProperty, value);
        }

        public ICommand OnWebViewDomContent
        {
            get => (ICommand)GetValue(OnWebViewDomContentProperty);
            set => SetValue(OnWebViewDomContentProperty, value);
        }

        public SeldedexWebViewPageModel ViewPageModel
        {
            get => (SeldedexWebViewPageModel)GetValue(ViewPageModelProperty);
            set => SetValue(ViewPageModelProperty, value);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Only the initialisation event is hooked here, because CoreWebView2 is null until
        /// initialisation succeeds.
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.CoreWebView2InitializationCompleted += AssociatedObject_CoreWebView2InitializationCompleted;
        }

        /// <summary>
        /// The navigation and DOM handlers exist only after a successful initialisation, so they
        /// are removed only when a core exists.
        /// </summary>
        protected override void OnDetaching()
        {
            if (AssociatedObject.CoreWebView2 != null)
            {
                AssociatedObject.NavigationCompleted -= AssociatedObject_NavigationCompleted;
                AssociatedObject.CoreWebView2.DOMContentLoaded -= AssociatedObject_CoreWebView2DomContentCompleted;
            }
            AssociatedObject.CoreWebView2InitializationCompleted -= AssociatedObject_CoreWebView2InitializationCompleted;
            base.OnDetaching();
        }
        #endregion
        /// <summary>
        /// Acts only when ViewPageModel changes after the behaviour is attached; a model bound
        /// before attachment creates no environment. The environment uses the default runtime
        /// location (null), the model's UserDataFolder for profile data, and single sign-on with
        /// the OS primary account. Any exception, including one from a null model, is caught and
        /// discarded here.
        /// </summary>
        private static async void OnInitialize(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var behaviourInstance = (SeldedexWebViewInitializeBehavior)d;
            var webView = behaviourInstance.AssociatedObject;
            try
            {
                if (webView != null)
                {
                    CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(allowSingleSignOnUsingOSPrimaryAccount: true);
                    var env = await CoreWebView2Environment.CreateAsync(null, behaviourInstance.ViewPageModel.UserDataFolder, options);
                    await webView.EnsureCoreWebView2Async(env);
                }
            }
            catch (Exception)
            {
            }
        }

        private void AssociatedObject_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // A failed initialisation leaves every hook and setting untouched and skips
            // OnWebViewInitialized.
            if (e.IsSuccess && AssociatedObject.CoreWebView2 != null)
            {
                AssociatedObject.NavigationCompleted += AssociatedObject_NavigationCompleted;
                AssociatedObject.CoreWebView2.DOMContentLoaded += AssociatedObject_CoreWebView2DomContentCompleted;
                AssociatedObject.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;
                AssociatedObject.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                // With this off, browser shortcuts such as reload or find are not handled by the
                // web page.
                AssociatedObject.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                AssociatedObject.CoreWebView2.Settings.AreDevToolsEnabled = true;
                AssociatedObject.CoreWebView2.Settings.AreHostObjectsAllowed = true;
                AssociatedObject.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                AssociatedObject.CoreWebView2.Settings.IsScriptEnabled = true;
                AssociatedObject.ZoomFactor = 0.8;// zoom to set content fit to webview

                // Add callback object hooks showing the viewer script operation
                AssociatedObject.CoreWebView2.AddHostObjectToScript("cBIMSeldedexPlugin", ViewPageModel.WebViewCallbackService);

                // Cookies go into the cookie manager before OnWebViewInitialized runs, so they are
                // already present for anything that command loads.
                if (ViewPageModel.WebViewCookies.Count > 0)
                {
                    foreach (CoreWebView2Cookie cookie in ViewPageModel.WebViewCookies)
                    {
                        AssociatedObject.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
                    }
                }

                if (OnWebViewInitialized?.CanExecute(null) == true)
                {
                    OnWebViewInitialized.Execute(null);
                }
            }
        }

        private void AssociatedObject_CoreWebView2DomContentCompleted(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            // Source is read when the event fires, so the command receives the control's current
            // address.
            var source = AssociatedObject.Source;
            if (OnWebViewDomContent?.CanExecute(source) == true)
            {
                OnWebViewDomContent.Execute(source);
            }
        }

        /// <summary>
        /// CanExecute is tested with null, even though Execute later receives the cookie list.
        /// Cookies are fetched for the full current Source, so only those that apply to that page
        /// are passed on.
        /// </summary>
        private async void AssociatedObject_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (OnNavigationCompleted?.CanExecute(null) == true)
            {
                List<CoreWebView2Cookie> cookies = null;
                if (AssociatedObject.CoreWebView2 != null)
                {
                    cookies = await AssociatedObject.CoreWebView2.CookieManager.GetCookiesAsync(AssociatedObject.Source.ToString());
                }
                OnNavigationCompleted.Execute(cookies);
            }
        }
    }
}
