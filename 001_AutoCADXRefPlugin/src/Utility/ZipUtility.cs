/*
 * Creates and extracts zip archives. CompressFile, CompressFiles and CompressDirectory store
 * entries under bare file names. CreateZipWithDirectory stores each file under its full path with
 * forward slashes, and adds a directory entry for its folder. When a source file cannot be read
 * directly, CompressFiles and AddFileToZip retry from a copy in the user temp folder and delete
 * that copy afterwards. CreateZipWithDirectory reports failure as false; the other methods throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ElviDor.Utility
{
    public static class ZipUtility
    {
        public static void CompressFile(string filePath, string zipFilePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The file to compress does not exist.", filePath);
            }

            // FileMode.Create overwrites any existing zip at zipFilePath.
            using (var zipStream = new FileStream(zipFilePath, FileMode.Create))
            {
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                }
            }
        }

        public static void CompressFiles(List<string> filePaths, string zipFilePath)
        {
            if (filePaths == null || filePaths.Count == 0)
            {
                throw new ArgumentException("At least one file path must be provided.");
            }
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
            }
            using (var zipStream = new FileStream(zipFilePath, FileMode.Create))
            {
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                {
                    // Entries are flat, named only by file name. Two inputs with the same name in
                    // different folders produce two entries with the same name.
                    foreach (var filePath in filePaths)
                    {
                        // A missing file throws partway through, after earlier entries have
                        // already been written.
                        if (!new FileInfo(filePath).Exists)
                        {
                            throw new FileNotFoundException($"The file '{filePath}' does not exist.", filePath);
                        }
                        try
                        {
                            archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                        }
                        catch (Exception)
                        {
                            //If Share violation arises.
                            string destinationPath = Path.Combine(Utils.GetUserTempFolderPath(), Path.GetFileName(filePath));
                            File.Copy(filePath, destinationPath, true);
                            archive.CreateEntryFromFile(destinationPath, Path.GetFileName(destinationPath));
                            File.Delete(destinationPath);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Only swaps separators and keeps the drive. "C:\a\b.dwg" becomes "C:/a/b.dwg", which is
        /// then used as the entry name.
        /// </summary>
        private static string GetRelativePath(string filePath)
        {
            return filePath.Replace(Path.DirectorySeparatorChar, '/');
        }
        /// <summary>
        /// Adds a single entry for the given folder, such as "C:/a/", not one for each parent
        /// folder. It is called for every file, so files that share a folder produce repeated
        /// directory entries.
        /// </summary>
        private static void CreateDirectoriesInZip(ZipArchive zipArchive, string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            zipArchive.CreateEntry(directory + '/');
        }

        private static void AddFileToZip(ZipArchive zipArchive, string relativePath, string filePath)
        {
            // The entry is created before the source is opened, so the fallback below writes into
            // the same entry.
            using (Stream fileStreamInZip = zipArchive.CreateEntry(relativePath, CompressionLevel.Fastest).Open())
            {
                try
                {
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        fileStream.CopyTo(fileStreamInZip);
                    }
                }
                catch (Exception)
                {
                    //If Share violation arises.
                    string destinationPath = Path.Combine(Utils.GetUserTempFolderPath(), Path.GetFileName(filePath));
                    File.Copy(filePath, destinationPath, true);
                    using (FileStream fileStream = new FileStream(destinationPath, FileMode.Open, FileAccess.Read))
                    {
                        fileStream.CopyTo(fileStreamInZip);
                    }
                    File.Delete(destinationPath);
                }
            }
        }
        /// <summary>
        /// Returns false on any exception and writes the message to the console. A partly written
        /// archive may remain at zipFilePath.
        /// </summary>
        public static bool CreateZipWithDirectory(List<string> filePaths, string zipFilePath)
        {
            try
            {
                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }

                using (FileStream zipStream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write))
                {
                    using (ZipArchive zipArchive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                    {
                        foreach (string filePath in filePaths)
                        {
                            string relativePath = GetRelativePath(filePath);
                            CreateDirectoriesInZip(zipArchive, GetRelativePath(Path.GetDirectoryName(filePath)));
                            AddFileToZip(zipArchive, relativePath, filePath);
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return false;
            }
        }


        /// <summary>
        /// Only files at the top level of directoryPath are included. Subfolders are ignored.
        /// </summary>
        public static void CompressDirectory(string directoryPath, string zipFilePath)
        {
            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException("The directory to compress does not exist.");
            }

            using (var zipStream = new FileStream(zipFilePath, FileMode.Create))
            {
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                {
                    foreach (var filePath in Directory.GetFiles(directoryPath))
                    {
                        archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                    }
                }
            }
        }
        public static void ExtractZip(string zipFilePath, string destinationDirectory)
        {
            if (!File.Exists(zipFilePath))
            {
                throw new FileNotFoundException("The zip file to extract does not exist.", zipFilePath);
            }

            // The destination folder is created if it is missing. ZipFile.ExtractToDirectory
            // throws if any extracted file already exists there.
            Directory.CreateDirectory(destinationDirectory);

            ZipFile.ExtractToDirectory(zipFilePath, destinationDirectory);
        }

        public static void ExtractFileFromZip(string zipFilePath, string fileName, string destinationDirectory)
        {
            if (!File.Exists(zipFilePath))
            {
                throw new FileNotFoundException("The zip file to extract from does not exist.", zipFilePath);
            }

            Directory.CreateDirectory(destinationDirectory);

            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                // fileName must match the entry's full name inside the archive. If there is no
                // such entry, nothing is extracted and no error is raised.
                ZipArchiveEntry entry = archive.GetEntry(fileName);
                if (entry != null)
                {
                    // Overwrites any existing file of the same name in the destination folder.
                    entry.ExtractToFile(Path.Combine(destinationDirectory, fileName), true);
                }
            }
        }

    }
}
