/*
 * Runs a JavaScript string inside the attached WebView2 whenever the bound Script value changes,
 * so a view model can push script into the page through data binding alone. The change callback
 * finds the control the behaviour is attached to and awaits ExecuteScriptAsync. Any failure is
 * written to the console and is not raised to the caller.
 */
using System;
using System.Windows;

using ElviDor.Models;

using Microsoft.Web.WebView2.Wpf;
using Microsoft.Xaml.Behaviors;

namespace ElviDor.Behaviours
{
    // https://learn.microsoft.com/en-us/microsoft-edge/webview2/how-to/communicate-dom
    public class SeldedexWebViewExecuteScriptBehavior : Behavior<WebView2>
    {
        public string Script
        {
            get => (string)GetValue(ScriptProperty);
            set => SetValue(ScriptProperty, value);
        }

        public static readonly DependencyProperty ScriptProperty =
            DependencyProperty.Register(nameof(Script), typeof(string), typeof(SeldedexWebViewExecuteScriptBehavior), new PropertyMetadata(null, OnScriptChanged));

        /// <summary>
        /// WPF calls this only when the value actually changes, so assigning the same script twice
        /// runs it once. A script set before the behaviour is attached finds no control and is
        /// skipped. If the core is not yet initialised, the resulting exception is caught and only
        /// logged.
        /// </summary>
        private static async void OnScriptChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SeldedexWebViewExecuteScriptBehavior behaviorInstance = (SeldedexWebViewExecuteScriptBehavior)d;
            WebView2 webView = behaviorInstance.AssociatedObject;

            if (webView != null && !string.IsNullOrEmpty(behaviorInstance.Script))
            {
                try
                {
                    await webView.CoreWebView2.ExecuteScriptAsync(behaviorInstance.Script);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error executing script: " + ex.Message);
                }
            }
        }
    }
}
