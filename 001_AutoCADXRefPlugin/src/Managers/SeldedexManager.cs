using System;
using System.Collections.Generic;
using ElviDor.Models;
using Microsoft.Web.WebView2.Core;

namespace ElviDor.Managers
{
    /// <summary>
    /// The plug-in's session: the logged-in user, the web view's cookies and page, and the latest plugin version.
    /// </summary>
    public class SeldedexManager
    {
        public static SeldedexManager Instance { get; } = new SeldedexManager();

        private SeldedexManager()
        {
        }

        public UserDetail User { get; set; }
        public List<CoreWebView2Cookie> Cookies { get; set; } = new List<CoreWebView2Cookie>();
        public string CurruntSource { get; set; }
        public Version LatestVersion { get; set; }
        public string LatestVersionDownloadUrl { get; set; }

        /// <summary>
        /// Ends the session (logout): the user, the cookies and the last page are forgotten.
        /// </summary>
        public void Destroy()
        {
            User = null;
            Cookies = new List<CoreWebView2Cookie>();
            CurruntSource = null;
        }
    }
}
