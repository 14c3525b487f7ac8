/*
 * Runs the updater's entry point the way a user would, against downloads served from a local
 * HttpListener, and checks file naming, progress reporting, zip extraction and whether the
 * installer runs. The constructor points HOME at a fresh temporary folder, so downloads land in
 * its Downloads subfolder. It also starts a background thread that answers each request with
 * whatever servedBody and servedFileName hold at that moment, so every test sets those before
 * calling RunUpdater. AnswerDialog answers dialogs from a second thread, and a mark file shows
 * whether an installer ran.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Seldedex.Tests
{
    /// <summary>
    /// The updater (003) as a user runs it: its Main, with HOME pointed at a temporary folder,
    /// downloading from an HTTP listener on 127.0.0.1.
    /// </summary>
    public class AutoUpdatePluginTests : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "seldedex-updater-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can restore it. If HOME was unset, null is written back, which removes
        /// the variable again.
        /// </summary>
        private readonly string oldHome = Environment.GetEnvironmentVariable("HOME");
        private readonly HttpListener listener = new HttpListener();
        private readonly string baseUrl;
        private byte[] servedBody;
        private string servedFileName;

        public AutoUpdatePluginTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            baseUrl = $"http://127.0.0.1:{Plugin.FreePort()}/";
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(home, true);
        }

        private string Downloads => Path.Combine(home, "Downloads");

        /// <summary>
        /// Progress is read from beside the updater's assembly rather than from under HOME, so
        /// Dispose does not delete this file.
        /// </summary>
        private string ProgressFile => Path.Combine(Path.GetDirectoryName(typeof(AutoUpdatePlugin.frmMessageBox).Assembly.Location), "downloadprogress.txt");

        private void Serve()
        {
            try
            {
                // Closing the listener in Dispose makes GetContext throw, and the empty catch
                // turns that into the end of this thread.
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    // Without this header, the updater has only the URL to name the download by.
                    if (servedFileName != null)
                    {
                        context.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{servedFileName}\"");
                    }
                    context.Response.ContentLength64 = servedBody.Length;
                    context.Response.OutputStream.Write(servedBody, 0, servedBody.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }

        private static string RunUpdater(params string[] args)
        {
            // Console output is captured so the tests can assert on the updater's messages. The
            // finally restores the real writer even if Main throws, which reflection reports
            // wrapped in a TargetInvocationException.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The entry point takes a string array, so args is passed as the single element of
                // the argument array.
                typeof(AutoUpdatePlugin.frmMessageBox).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>Answers the confirmation dialog, when it opens, with the button of that text; returns its title.</summary>
        private static Func<string> AnswerDialog(string button)
        {
            // Set on the form's UI thread inside Invoke; once it is set, the polling loop stops.
            string title = null;
            var thread = new Thread(() =>
            {
                // Polls every 100 ms for up to 300 rounds, about 30 seconds. If no visible dialog
                // appears in that time, title stays null.
                for (int i = 0; i < 300 && title == null; i++)
                {
                    Thread.Sleep(100);
                    Form form = Application.OpenForms.OfType<AutoUpdatePlugin.frmMessageBox>().FirstOrDefault(f => f.Visible);
                    if (form != null)
                    {
                        // Invoke runs the read and the click on the thread that owns the form, as
                        // Windows Forms requires for access to its controls.
                        form.Invoke(new Action(() =>
                        {
                            title = form.Text;
                            form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                        }));
                    }
                }
            }) { IsBackground = true };
            thread.Start();
            // Joining first means the caller sees the title only after the button was clicked or
            // the 30 seconds ran out.
            return () => { thread.Join(); return title; };
        }

        private string ServeZippedInstaller(string name)
        {
            string zipSource = Path.Combine(home, name + ".zip");
            using (ZipArchive zip = ZipFile.Open(zipSource, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInInstaller.exe"), name + ".exe");
            }
            servedBody = File.ReadAllBytes(zipSource);
            // The zip is offered as name.zip through Content-Disposition, and the test expects the
            // updater to save it under that name and extract it into Downloads.
            servedFileName = name + ".zip";
            return Path.Combine(Downloads, name + ".exe");
        }

        private static bool WaitForMark(string installer, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (File.Exists(installer + ".ran")) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void WithoutUrl_PrintsErrorAndUsage()
        {
            // A single space counts as no URL.
            string output = RunUpdater(" ");

            Assert.Contains("Error: No installer URL provided.", output);
            Assert.Contains("Usage: AutoUpdatePlugin.exe <installer_url>", output);
        }

        [Fact]
        public void Download_IsNamedFromContentDispositionElseUrl_AndReportsProgressTo100()
        {
            servedBody = new byte[100000];
            // The percent-encoded spaces in the header's file name are expected to be decoded in
            // the name of the saved file.
            servedFileName = "Seldedex%20Release%20Notes.txt";
            RunUpdater(baseUrl + "download/public/document?uuid=abc");

            Assert.Equal(servedBody.Length, new FileInfo(Path.Combine(Downloads, "Seldedex Release Notes.txt")).Length);
            // Progress may be written after Main returns, so the file is polled for up to five
            // seconds before the assertion.
            for (int i = 0; i < 50 && File.ReadAllText(ProgressFile) != "100"; i++) Thread.Sleep(100);
            Assert.Equal("100", File.ReadAllText(ProgressFile));

            servedFileName = null;
            // Without the header, the name is taken from the last segment of the URL path, and the
            // temporary download file must be gone afterwards.
            RunUpdater(baseUrl + "files/notes.txt");
            Assert.True(File.Exists(Path.Combine(Downloads, "notes.txt")));
            Assert.False(File.Exists(Path.Combine(Downloads, "temp_download.tmp")));
        }

        [Fact]
        public void ZippedAutoCADInstaller_IsExtracted_AndRunsWhenAnsweredYes()
        {
            string installer = ServeZippedInstaller("Seldedex_AutoCAD_Plugin_2.0");
            // The answering thread is started before RunUpdater, because RunUpdater does not
            // return while the dialog stays open.
            Func<string> dialogTitle = AnswerDialog("Yes");

            RunUpdater(baseUrl + "download/public/document?uuid=acad");

            Assert.Equal("Setup - Seldedex AutoCAD Plugin", dialogTitle());
            // The zip is expected to be removed after extraction, leaving only the installer.
            Assert.False(File.Exists(Path.Combine(Downloads, "Seldedex_AutoCAD_Plugin_2.0.zip")));
            Assert.True(File.Exists(installer));
            Assert.True(WaitForMark(installer, 20));
        }

        [Fact]
        public void Installer_WhileRevitRuns_WaitsForIt_AndDoesNotRunWhenAnsweredNo()
        {
            string installer = ServeZippedInstaller("Seldedex_Revit_Plugin");
            string revit = Path.Combine(home, "Revit");
            // A copy of sleep named Revit stands in for a running Revit. With argument 2 it exits
            // after two seconds, which lets the updater's wait end.
            File.Copy("/bin/sleep", revit);
            System.Diagnostics.Process.Start(revit, "2");
            Func<string> dialogTitle = AnswerDialog("No");

            Assert.Contains("Application is running. Waiting", RunUpdater(baseUrl + "download/public/document?uuid=revit"));

            Assert.Equal("Setup - Seldedex Revit Plugin", dialogTitle());
            Assert.True(File.Exists(installer));
            // The dialog was answered No, so no mark may appear within three seconds.
            Assert.False(WaitForMark(installer, 3));
        }

        [Fact]
        public void InstallerWithoutPluginTypeInItsName_IsNotRun()
        {
            // The name contains neither AutoCAD nor Revit, and the test expects a warning and no
            // run.
            string installer = ServeZippedInstaller("Seldedex_Setup");

            string output = RunUpdater(baseUrl + "download/public/document?uuid=setup");

            Assert.Contains("Warning: Unable to determine plugin type from path", output);
            Assert.True(File.Exists(installer));
            Assert.False(WaitForMark(installer, 3));
        }
    }
}
