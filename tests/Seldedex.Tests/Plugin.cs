using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using AutoCADXRefPlugin;
using ElviDor.Managers;
using ElviDor.Services;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Seldedex.Tests
{
    /// <summary>
    /// The plug-in's services created and joined as AutoCADXRefPlugin.Initialize does, against the Seldedex
    /// server stand-in started on 127.0.0.1 with the data folder in stubs/SeldedexServer/data.
    /// </summary>
    public sealed class Plugin : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "seldedex-plugin-" + Guid.NewGuid().ToString("N"));
        public readonly SeldedexServer.SeldedexServer Server;
        public readonly AutoCADXRefFeatureService FeatureService = new AutoCADXRefFeatureService();
        public readonly SeldedexAPIService Api = new SeldedexAPIService(new NetworkServiceManager());
        public readonly AutoCADXRefWebViewCallbackService Callbacks;

        public Plugin()
        {
            Directory.CreateDirectory(Folder);
            // The "data" folder is the server's data copied into the test output folder.
            Server = new SeldedexServer.SeldedexServer(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Server.Start();
            Callbacks = new AutoCADXRefWebViewCallbackService(FeatureService, Api);
            // A static shared by every test; it is set per Plugin and cleared in Dispose, one
            // reason tests run one after another.
            ElviDor.Helpers.UriHelper.dCUriManager = new DCUriManager(Api);
        }

        /// <summary>A port on 127.0.0.1 that no one listens on now.</summary>
        public static int FreePort()
        {
            // Port 0 lets the OS pick; the listener is stopped so the caller can bind the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>What the page hands OnLoginSuccess: the user's USP and the cloud it logged into (the server stand-in).</summary>
        public string LoginMessage(string sessionId)
        {
            // Authority is host and port without scheme, since the protocol goes in its own field.
            string host = new Uri(Server.BaseUrl).Authority;
            return new JObject
            {
                ["usp"] = new JObject { ["userID"] = "1001", ["email"] = "ann@example.com", ["aSessionId"] = sessionId, ["timezoneId"] = "Europe/London" },
                ["selectedCloudData"] = new JObject { ["protocol"] = "http", ["adoddleUrl"] = host, ["collabUrl"] = host, ["downloadUrl"] = host }
            }.ToString();
        }

        public void Login(string sessionId = "ann-session")
        {
            Callbacks.OnLoginSuccess(LoginMessage(sessionId));
        }

        /// <summary>Writes a stand-in drawing (one "kind path" line a reference) in a folder whose name holds a backslash.</summary>
        public string Drawing(string name, params string[] references)
        {
            // "proj\\site" is one backslash: a single folder name on Unix, two nested folders on
            // Windows.
            string folder = Path.Combine(Folder, "proj\\site");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, references);
            return path;
        }

        public string Open(string drawing)
        {
            return Application.DocumentManager.Open(drawing).Name;
        }

        /// <summary>Runs this thread's dispatcher, as the UI thread would, until the condition holds.</summary>
        public static bool Pump(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                var frame = new DispatcherFrame();
                // Queued at Background priority, so PushFrame returns only after pending work of
                // higher priority has run.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(20);
            }
            // Checked once more, so a condition met just at the deadline still counts.
            return condition();
        }

        public void Dispose()
        {
            // The manager is a singleton; destroying it keeps one test's user and version from
            // reaching the next.
            SeldedexManager.Instance.Destroy();
            ElviDor.Helpers.UriHelper.dCUriManager = null;
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
