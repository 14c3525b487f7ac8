/*
 * Static helpers for the plugin: locating the assembly and its version, temp and download folders,
 * file checksums, JavaScript call strings, size checks, error dialogs and file or folder deletion.
 * Download paths are built under an "aDrive" folder in the user profile. Each one passes through
 * EnsureInsideAdriveFolder, which throws if the resolved path leaves that folder. Several helpers
 * swallow I/O exceptions, so callers get an empty string or no effect instead of an error.
 */
using ElviDor.Helpers;
using ElviDor.Views;
using ElviDor.ViewModels;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using ElviDor.Managers;

namespace ElviDor.Utility
{
    public class Utils
    {

        public static string GetAssemblyLocation()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        public static Version GetInstalledPluginVersion()
        {
            string filePath = GetAssemblyLocation();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(filePath);
            // The Version constructor throws if the file's FileVersion is missing or not in dotted
            // numeric form.
            return new Version(fileVersion.FileVersion);
        }

        public static string GetUserTempFolderPath()
        {
            return Path.GetTempPath();
        }

        public static BitmapImage GetImage(string resourceName)
        {
            Uri assemblyUri = new Uri(GetAssemblyLocation());
            // Loads the image from the folder that contains the executing assembly, joined to
            // resourceName.
            return new BitmapImage(new Uri(Path.GetDirectoryName(assemblyUri.LocalPath) + @"\" + resourceName));
        }

        /// <summary>
        /// Every exception is swallowed, so a folder that cannot be deleted is left in place
        /// without any signal to the caller.
        /// </summary>
        public static void RemoveDirectory(string strDirectoryPath)
        {
            try
            {
                if (Directory.Exists(strDirectoryPath))
                {
                    try
                    {
                        Directory.Delete(strDirectoryPath, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static string GetFileChecksum(string filePath, HashAlgorithm hashAlgorithm)
        {
            string checksum = string.Empty;
            try
            {
                // The file is hashed from a copy in SeldedexConstant.TempFolderPath, so a source
                // file held open by another process can still be read. Any failure to copy gives
                // an empty checksum.
                string destinationPath = Path.Combine(SeldedexConstant.TempFolderPath, Path.GetFileName(filePath));
                File.Copy(filePath, destinationPath, true);
                try
                {
                    using (FileStream stream = new FileStream(destinationPath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] hash = hashAlgorithm.ComputeHash(stream);

                        // Convert the hash to a hex string
                        StringBuilder sb = new StringBuilder(hash.Length * 2);
                        foreach (byte b in hash)
                        {
                            // Each byte becomes two lowercase hex digits. An MD5 hash of 16 bytes
                            // gives 32 characters.
                            sb.AppendFormat("{0:x2}", b);
                        }

                        // Get the checksum as a hexadecimal string
                        checksum = sb.ToString();
                    }
                }
                catch (Exception)
                {

                }
                // The temp copy is deleted even when hashing failed. In that case the checksum
                // stays empty.
                File.Delete(destinationPath);
            }

            catch (Exception)
            {
                return string.Empty;
            }
            return checksum;
        }

        public static HashAlgorithm GetHashAlgorithm()
        {
            // Create an instance of the hash algorithm (e.g., MD5, SHA-256)
            return MD5.Create();
        }

        /// <summary>
        /// With functionName "load", this produces load("...");. Because jsonData is serialized as
        /// a JSON string, it reaches the script as a quoted, escaped string literal, not as an
        /// object.
        /// </summary>
        public static string GetJSScriptData(string functionName, string jsonData)
        {
            object[] parameters = new object[] { jsonData };
            string script = functionName + "(";
            for (int i = 0; i < parameters.Length; i++)
            {
                script += JsonConvert.SerializeObject(parameters[i]);
                if (i < parameters.Length - 1)
                {
                    script += ", ";
                }
            }

            script += ");";

            return script;
        }

        public static string GetFilenameWithoutExtension(string filePath)
        {
            string fileName = "";
            if (!string.IsNullOrEmpty(filePath))
            {
                fileName = Path.GetFileNameWithoutExtension(filePath);
            }

            return fileName;

        }

        /// <summary>
        /// Creates the aDrive folder under the user profile if it is missing.
        /// </summary>
        public static string GetAdriveFolderPath()
        {
            string pathString = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            pathString = pathString + "\\aDrive";

            if (!Directory.Exists(pathString))
            {
                Directory.CreateDirectory(pathString);
            }

            return pathString;
        }

        public static string GetFileDownloadPathWithFileName(string fileName, string documentFolderPath, string issueNo)
        {
            // Only the directory part of documentFolderPath is kept. For "A\B\doc.dwg" the result
            // is aDrive\A\B\issueNo\fileName.
            documentFolderPath = Path.GetDirectoryName(documentFolderPath);
            string filePath = EnsureInsideAdriveFolder(GetAdriveFolderPath() + "\\" + documentFolderPath + "\\" + issueNo);
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            filePath = EnsureInsideAdriveFolder(filePath + "\\" + fileName);
            return filePath;
        }

        public static string GetFileDownloadPathWithOutFileName(string documentFolderPath, string issueNo)
        {
            documentFolderPath = Path.GetDirectoryName(documentFolderPath);
            // Ends with a separator, so callers can append a file name.
            string filePath = EnsureInsideAdriveFolder(GetAdriveFolderPath() + "\\" + documentFolderPath + "\\" + issueNo + "\\");
            return filePath;
        }

        public static string GetFileDownloadPathWithOutFileExtension(string fileName, string documentFolderPath, string issueNo)
        {
            documentFolderPath = Path.GetDirectoryName(documentFolderPath);
            string filePath = EnsureInsideAdriveFolder(GetAdriveFolderPath() + "\\" + documentFolderPath + "\\" + issueNo);
            fileName = Path.GetFileNameWithoutExtension(fileName);
            filePath = EnsureInsideAdriveFolder(filePath + "\\" + fileName);
            return filePath;
        }

        private static string EnsureInsideAdriveFolder(string path)
        {
            // A separator is appended to the base so that a sibling such as "aDrive2" does not
            // pass the prefix test. GetFullPath resolves ".." segments before the check, so "..\x"
            // is rejected. The unnormalized input path is returned.
            string basePath = Path.GetFullPath(GetAdriveFolderPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The download path lies outside the aDrive folder.");
            }
            return path;
        }

        public static bool CompareFileSize(string filePath, string fileSize)
        {
            // Integer division truncates, so 2047 bytes gives 1. fileSize must begin with a whole
            // number followed by a space, as in "1 KB". Otherwise Convert throws.
            long fileLength = new FileInfo(filePath).Length / 1024;/*convert bytes to kb*/
            int size = Convert.ToInt32(fileSize.Split(' ')[0]);
            return (fileLength == size);
        }

        public static string GetNWDFilePath(string fileName)
        {
            // GetTempPath ends with a separator, so nothing is inserted before fileName.
            return Path.GetTempPath() + fileName + ".nwd";
        }

        public static string GetNWFFilePath(string fileName)
        {
            return Path.GetTempPath() + fileName + ".nwf";
        }

        public static void ShowErrorMessage(string labelMessage)
        {
            // Shows a modal dialog with a single OK button, blocking until it closes.
            SeldedexCommonViewModel viewModel = new SeldedexCommonViewModel(false) { Description = labelMessage, OkBtnTitle = "OK", Title = "Seldedex" };
            SeldedexCommonWindow view = new SeldedexCommonWindow(viewModel);
            view.ShowDialog();
        }

        public static string GetColorValue(int value)
        {
            // Pads to at least three digits. 7 gives "007", while 1234 stays "1234".
            string colorValue = value.ToString("D3");
            return colorValue;
        }

        /// <summary>
        /// Errors while deleting are swallowed.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
