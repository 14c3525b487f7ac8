using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AutoUpdatePlugin
{
    /// <summary>
    /// Console updater that takes one installer URL, downloads it through a fixed temp file into
    /// the user's Downloads folder, then either extracts a zip or runs the installer. Progress goes
    /// to downloadprogress.txt next to the executable as a bare integer from 0 to 100, replaced on
    /// every report so another process can poll it.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Static HttpClient instance for downloading files.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient()
        {
            Timeout = TimeSpan.FromMinutes(30) // Set a reasonable timeout
        };

        /// <summary>
        /// Defines known folder IDs for use with SHGetKnownFolderPath.
        /// </summary>
        public static class KnownFolder
        {
            public static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        }

        /// <summary>
        /// Enumeration for Plugin Types.
        /// </summary>
        public enum PluginType
        {
            /// <summary>
            /// ToString() of each member is shown in the confirmation dialog, so renaming one
            /// changes what the user sees. GetPluginTypeFromPath and IsApplicationRunning use their
            /// own literals, so a new member needs a match and a case there too.
            /// </summary>
            Revit,
            Navisworks,
            AutoCAD
        }

        /// <summary>
        /// P/Invoke declaration for SHGetKnownFolderPath to retrieve known folder paths.
        /// </summary>
        /// <param name="rfid">The GUID for the known folder.</param>
        /// <param name="dwFlags">Flags that modify the path's characteristics.</param>
        /// <param name="hToken">Access token for the folder (usually NULL).</param>
        /// <param name="pszPath">Outputs the folder path.</param>
        /// <returns>HRESULT indicating success or failure.</returns>
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        /// <summary>
        /// Reports progress in order on the reporting thread (Progress&lt;T&gt; posts each report to the
        /// thread pool, where a late lower value could overwrite 100 in the progress file).
        /// </summary>
        private sealed class SynchronousProgress : IProgress<int>
        {
            private readonly Action<int> handler;
            public SynchronousProgress(Action<int> handler) { this.handler = handler; }
            /// <summary>
            /// Runs the handler inline, so Report returns only after the progress file is written
            /// and a slow write slows the download loop.
            /// </summary>
            public void Report(int value) { handler(value); }
        }

        /// <summary>
        /// Path to the directory containing the executable.
        /// </summary>
        private static string assemblyPath = null;

        /// <summary>
        /// Entry point of the application.
        /// </summary>
        /// <param name="args">Command-line arguments where args[0] is the installer URL.</param>
        static void Main(string[] args)
        {
            // Ensure the required URL is provided
            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                Console.WriteLine("Error: No installer URL provided.");
                Console.WriteLine("Usage: AutoUpdatePlugin.exe <installer_url>");
                return;
            }

            // Resolve the executing assembly's directory
            var uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            // CodeBase is a file URI with characters such as spaces percent-encoded, e.g.
            // "C:/My%20Tools/AutoUpdatePlugin.exe" becomes "C:/My Tools/AutoUpdatePlugin.exe"
            // before the directory is taken.
            assemblyPath = Uri.UnescapeDataString(uri.Path);
            // Must be set before RunAsync, which builds the progress file path from it.
            assemblyPath = Path.GetDirectoryName(assemblyPath);

            Program program = new Program();
            // Only args[0] is used. Errors thrown before RunAsync's try block, such as failing to
            // delete a locked leftover file, come out of GetResult below unwrapped, not as
            // AggregateException.
            string fileUrl = args[0];

            // Run the download and update process
            program.RunAsync(fileUrl).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Executes the file download and update process.
        /// </summary>
        /// <param name="fileUrl">The URL of the file to download.</param>
        private async Task RunAsync(string fileUrl)
        {
            string downloadsFolder = GetDownloadsFolder();
            // The temp name is fixed, so each run starts by deleting whatever an earlier run left
            // behind.
            string tempFilePath = Path.Combine(downloadsFolder, "temp_download.tmp");
            string progressFilePath = Path.Combine(assemblyPath, "downloadprogress.txt");

            // Cleanup any existing temporary files
            DeleteFileIfExists(tempFilePath);
            // With the old file gone, a reader sees no file rather than an earlier 100 until the
            // first report of 0.
            DeleteFileIfExists(progressFilePath);

            // Create a progress reporter that updates the progress file asynchronously
            var progress = new SynchronousProgress(percent =>
            {
                // Blocking here keeps writes in report order. Write failures are only logged
                // inside UpdateProgressFileAsync, so the download goes on.
                UpdateProgressFileAsync(progressFilePath, percent).GetAwaiter().GetResult();
                Console.WriteLine($"Download progress: {percent}%");
            });

            // Any failure in downloading, naming, moving, extracting or launching ends up in this
            // catch. The progress file keeps its last value, which is 100 if the failure came
            // after the download.
            try
            {
                // Report initial progress
                progress.Report(0);

                // Download the file with progress reporting
                string finalFilePath = await DownloadFileWithHttpClientAsync(fileUrl, tempFilePath, downloadsFolder, progress);
                Console.WriteLine($"File saved as: {finalFilePath}");

                // Handle the downloaded file appropriately
                HandleDownloadedFile(finalFilePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during download: {ex.Message}");
                // After a successful move the temp path no longer exists, so this only removes a
                // partial download.
                DeleteFileIfExists(tempFilePath);
            }
        }

        /// <summary>
        /// Downloads a file from a given URL, reports progress, and saves it to the Downloads folder.
        /// </summary>
        /// <param name="fileUrl">The URL of the file to download.</param>
        /// <param name="tempFilePath">Temporary file path for downloading.</param>
        /// <param name="downloadsFolder">The Downloads folder path.</param>
        /// <param name="progress">Progress reporter for download percentage.</param>
        /// <returns>The final file path.</returns>
        private async Task<string> DownloadFileWithHttpClientAsync(
            string fileUrl,
            string tempFilePath,
            string downloadsFolder,
            IProgress<int> progress)
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // instead of being buffered in memory.
            using (HttpResponseMessage response = await _httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws before the temp file is created.
                response.EnsureSuccessStatusCode();

                // Null when the server sends no Content-Length. Then only kilobytes are logged,
                // and the progress file stays at 0 until the final 100.
                long? totalBytes = response.Content.Headers.ContentLength;

                using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[8192];
                    long totalBytesRead = 0L;
                    int bytesRead;
                    int lastReportedProgress = 0;

                    Console.WriteLine("Starting download...");

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;

                        if (totalBytes.HasValue && totalBytes.Value > 0)
                        {
                            // Multiplying before dividing keeps integer division from truncating
                            // to 0, and long arithmetic keeps large files from overflowing.
                            // Example: 5,000,000 of 20,000,000 bytes gives 500,000,000 /
                            // 20,000,000 = 25.
                            int progressPercent = (int)((totalBytesRead * 100L) / totalBytes.Value);
                            // 100 is reported only after the loop ends and the file stream is
                            // closed, so a reader seeing 100 knows the whole body is on disk. The
                            // cap also holds if the body runs past Content-Length.
                            progressPercent = Math.Min(99, progressPercent); // Cap at 99% until completion
                            // Writes only when the whole percentage rises, so there are at most 99
                            // writes here whatever the file size.
                            if (progressPercent > lastReportedProgress)
                            {
                                progress.Report(progressPercent);
                                lastReportedProgress = progressPercent;
                            }
                        }
                        else
                        {
                            // If content length is unknown, report the bytes downloaded so far
                            Console.WriteLine($"Downloaded: {totalBytesRead / 1024} KB");
                        }
                    }
                }

                // Finalize progress at 100%
                progress.Report(100);
                Console.WriteLine("Download completed!");

                // Retrieve the original file name from Content-Disposition header
                string fileName = GetFileNameFromResponse(response, fileUrl);
                // Null when the header has no name and reading the URL fails. Empty when the URL
                // path ends in '/', since Path.GetFileName("/files/") returns "".
                if (string.IsNullOrEmpty(fileName))
                {
                    Console.WriteLine("Failed to retrieve file name from response headers. Using default name.");
                    fileName = "downloaded_file";
                }

                // This name's extension picks the branch in HandleDownloadedFile, and the full
                // path picks the plugin type. An existing file of that name is deleted first
                // because File.Move throws when the destination exists.
                string finalFilePath = Path.Combine(downloadsFolder, fileName);

                // Remove existing file if it exists to avoid conflicts
                DeleteFileIfExists(finalFilePath);

                // Move the downloaded temporary file to its final location
                File.Move(tempFilePath, finalFilePath);

                return finalFilePath;
            }
        }

        /// <summary>
        /// Updates the progress file asynchronously with the current download progress.
        /// </summary>
        /// <param name="progressFilePath">Path to the progress file.</param>
        /// <param name="progress">Download progress percentage.</param>
        private async Task UpdateProgressFileAsync(string progressFilePath, int progress)
        {
            // Every exception is caught and logged here, so a locked or unwritable progress file
            // never stops the download.
            try
            {
                // FileMode.Create truncates, so the file holds only the latest value, and a poller
                // can briefly read it empty. FileShare.Read lets it read during the write.
                using (FileStream fs = new FileStream(progressFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    await writer.WriteAsync(progress.ToString());
                    await writer.FlushAsync();
                }
            }
            catch (IOException ioEx)
            {
                // Log or handle specific I/O exceptions (e.g., file lock)
                Console.WriteLine($"Warning: Progress file locked by another process: {ioEx.Message}");
            }
            catch (Exception ex)
            {
                // Log other exceptions if necessary
                Console.WriteLine($"Warning: Unable to update progress file: {ex.Message}");
            }
        }

        /// <summary>
        /// Retrieves the file name from the HTTP response headers or falls back to the URL.
        /// </summary>
        /// <param name="response">The HTTP response message.</param>
        /// <param name="fileUrl">The original file URL.</param>
        /// <returns>The extracted file name or null if not found.</returns>
        private string GetFileNameFromResponse(HttpResponseMessage response, string fileUrl)
        {
            try
            {
                // Attempt to get the file name from Content-Disposition header
                ContentDispositionHeaderValue contentDisposition = response.Content.Headers.ContentDisposition;
                if (contentDisposition != null && !string.IsNullOrEmpty(contentDisposition.FileName))
                {
                    // Quotes around the header value are trimmed and escapes decoded, e.g.
                    // "my%20setup.exe" becomes "my setup.exe".
                    return Uri.UnescapeDataString(contentDisposition.FileName.Trim('"'));
                }

                // Fallback: Attempt to extract the file name from the URL
                Console.WriteLine("Content-Disposition header not found. Falling back to URL.");
                Uri uri = new Uri(fileUrl);
                // LocalPath drops the query string, e.g. ".../setup.zip?token=x" yields
                // "setup.zip".
                return Uri.UnescapeDataString(Path.GetFileName(uri.LocalPath));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving file name: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Retrieves the path of the user's Downloads folder.
        /// </summary>
        /// <returns>The Downloads folder path.</returns>
        private string GetDownloadsFolder()
        {
            // Flags 0 and a null token ask for the current user's folder.
            SHGetKnownFolderPath(KnownFolder.Downloads, 0, IntPtr.Zero, out string downloadsFolder);
            return downloadsFolder;
        }

        /// <summary>
        /// Checks whether the downloaded file is a ZIP archive and processes it accordingly.
        /// </summary>
        /// <param name="finalFilePath">The path to the downloaded file.</param>
        private void HandleDownloadedFile(string finalFilePath)
        {
            // Decided by extension only, so a zip saved under another extension goes to
            // RunInstaller.
            if (IsZipFile(finalFilePath))
            {
                HandleZipFile(finalFilePath);
            }
            else
            {
                RunInstaller(finalFilePath);
            }
        }

        /// <summary>
        /// Determines if a file is a ZIP archive based on its extension.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>True if the file is a ZIP archive; otherwise, false.</returns>
        private bool IsZipFile(string filePath)
        {
            return Path.GetExtension(filePath).Equals(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extracts a ZIP archive and runs the resulting installer if present.
        /// </summary>
        /// <param name="zipFilePath">The ZIP file path.</param>
        private void HandleZipFile(string zipFilePath)
        {
            Console.WriteLine("The downloaded file is a ZIP file. Extracting contents...");

            // The archive must hold an exe with the zip's base name at its root, e.g. "X.zip"
            // containing "X.exe". Any older copy is deleted first so extraction does not fail on
            // it and it is never the file that gets run.
            string extractedExePath = Path.ChangeExtension(zipFilePath, ".exe");
            DeleteFileIfExists(extractedExePath);

            ExtractZipFile(zipFilePath);
            // Reached only if extraction succeeded, since ExtractZipFile rethrows. On failure the
            // zip stays.
            DeleteFileIfExists(zipFilePath);

            Console.WriteLine($"ZIP file extracted and deleted: {zipFilePath}");

            // If no exe of that name came out of the archive, nothing runs and nothing is printed.
            if (File.Exists(extractedExePath))
            {
                RunInstaller(extractedExePath);
            }
        }

        /// <summary>
        /// Extracts the contents of a ZIP archive to its containing directory.
        /// </summary>
        /// <param name="zipFilePath">The ZIP file path.</param>
        private void ExtractZipFile(string zipFilePath)
        {
            try
            {
                // Ensure the extraction directory exists
                string directory = Path.GetDirectoryName(zipFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Extracts beside the zip and throws if any entry's target already exists. Only
                // the expected exe was cleared beforehand.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, directory);
                Console.WriteLine($"ZIP file extracted to: {directory}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting ZIP file: {ex.Message}");
                // Rethrown so the zip is kept and RunAsync reports the error.
                throw;
            }
        }

        /// <summary>
        /// Prompts the user to confirm updating a specific plugin.
        /// </summary>
        /// <param name="pluginType">The type of plugin to update.</param>
        /// <returns>True if the user confirms; otherwise, false.</returns>
        public bool ConfirmPluginAutoUpdate(PluginType pluginType)
        {
            frmMessageBox msgBox = new frmMessageBox();
            string pluginName = pluginType.ToString();
            msgBox.setHeaderText($"Setup - Seldedex {pluginName} Plugin");
            msgBox.setLabelText($"Are you sure you want to update Seldedex {pluginName} Plugin and all of its components?");
            msgBox.Activate();

            // Only the Yes button confirms. No and the title-bar close both decline.
            return msgBox.ShowDialog() == DialogResult.Yes;
        }

        /// <summary>
        /// Determines the plugin type based on the installer path.
        /// </summary>
        /// <param name="pathName">The installer file path.</param>
        /// <returns>The corresponding PluginType, or null if unrecognized.</returns>
        private PluginType? GetPluginTypeFromPath(string pathName)
        {
            // Checks run in order and the first match wins. The whole path is searched, including
            // the Downloads folder path, so a directory name can decide the type.
            if (pathName.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) >= 0)
                return PluginType.Revit;
            if (pathName.IndexOf("Navisworks", StringComparison.OrdinalIgnoreCase) >= 0)
                return PluginType.Navisworks;
            if (pathName.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0)
                return PluginType.AutoCAD;

            return null; // Unrecognized path
        }

        /// <summary>
        /// Runs the installer after ensuring the associated application is closed and user confirms the update.
        /// </summary>
        /// <param name="pathName">The installer file path.</param>
        public void RunInstaller(string pathName)
        {
            PluginType? resolvedPluginType = GetPluginTypeFromPath(pathName);
            // An unmatched file is never run and stays in Downloads.
            if (!resolvedPluginType.HasValue)
            {
                Console.WriteLine($"Warning: Unable to determine plugin type from path: {pathName}");
                return;
            }

            PluginType pluginType = resolvedPluginType.Value;

            // Handle running application before installer execution
            if (IsApplicationRunning(pluginType))
            {
                Console.WriteLine("Application is running. Waiting up to 5 minutes for it to close...");

                // Polls once a second for up to 5 minutes. On timeout neither the dialog nor the
                // installer runs.
                DateTime timeoutTime = DateTime.Now.AddMinutes(5);
                do
                {
                    if (DateTime.Now >= timeoutTime)
                    {
                        Console.WriteLine("Timeout: Application did not close within 5 minutes.");
                        return;
                    }
                    // Wait a second before checking again
                    Task.Delay(1000).Wait();
                } while (IsApplicationRunning(pluginType));
            }

            // Confirm update with the user before proceeding
            if (ConfirmPluginAutoUpdate(pluginType))
            {
                // Delay (4 seconds) before running installer
                Task.Delay(4000).Wait();
                // Nothing waits for the installer, so the updater exits while it is still running.
                Process.Start(pathName);
            }
        }

        /// <summary>
        /// Deletes a file if it exists.
        /// </summary>
        /// <param name="filePath">The file path to delete.</param>
        private void DeleteFileIfExists(string filePath)
        {
            if (File.Exists(filePath))
            {
                // A read-only or locked file still throws here.
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Checks if a specific plugin application is running.
        /// </summary>
        /// <param name="pluginType">The plugin type to check.</param>
        /// <returns>True if the application is running; otherwise, false.</returns>
        public static bool IsApplicationRunning(PluginType pluginType)
        {
            switch (pluginType)
            {
                case PluginType.Navisworks:
                    // Only processes[0] is inspected, and it counts as running only when its main
                    // window title holds the expected text. A process with no main window has an
                    // empty title and reads as not running.
                    Process[] processes = Process.GetProcessesByName("Roamer");
                    // Verify if the main window title indicates Navisworks Manage is running
                    return processes.Length > 0 && processes[0].MainWindowTitle.Contains("Navisworks Manage");
                case PluginType.Revit:
                    return IsProcessRunning("Revit");
                case PluginType.AutoCAD:
                    return IsProcessRunning("acad");
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks if a process with the specified name is currently running.
        /// </summary>
        /// <param name="processName">The name of the process to check.</param>
        /// <returns>True if the process is running; otherwise, false.</returns>
        public static bool IsProcessRunning(string processName)
        {
            // The name is given without the ".exe" extension.
            Process[] processes = Process.GetProcessesByName(processName);
            return processes.Length > 0;
        }
    }
}
