/*
 * Groups a callback service, a user-data folder path and a list of WebView2 cookies into one
 * object that can be handed on as a unit.
 */
using System.Collections.Generic;
using ElviDor.Interfaces;
using Microsoft.Web.WebView2.Core;

namespace ElviDor.Models
{
    public class SeldedexWebViewPageModel
    {
        public IWebViewCallbackService WebViewCallbackService { get; set; }
        public string UserDataFolder { get; set; }
        public List<CoreWebView2Cookie> WebViewCookies { get; set; }
    }
}
