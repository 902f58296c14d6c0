using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Stealth.Models;

namespace Stealth.Helpers
{
    /// <summary>
    /// Helper for IO operation, requered for sync with cloud
    /// </summary>
    internal class IOHelper
    {
        /// <summary>
        /// Copy directory recursively
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            // A missing source throws before anything is created at the destination.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Subfolders are listed before the destination is created, so a destination inside the
            // source is not copied into itself at this level.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destDirName);

            // Get the files in the source directory and copy to the destination directory.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // With overwrite false, an existing destination file throws IOException. The copy
                // stops, and files already copied stay.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them recursively
            if (copySubDirs)
            {
                // With copySubDirs false, only top-level files are copied and subfolders are not
                // created.
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
        /// <summary>
        /// Copy directory recursively async
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="copySubDirs"></param>
        /// <returns></returns>
        public static async Task DirectoryCopyAsync(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destDirName);

            // Get the files in the source directory and copy to the destination directory.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Files are copied one at a time. Unlike DirectoryCopy, this overwrites existing
                // files; a file that fails to copy throws.
                await CopyFileAsync(file.FullName, temppath);
            }

            // If copying subdirectories, copy them recursively
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    await DirectoryCopyAsync(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
        /// <summary>
        /// Copy file to another place
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destinationPath"></param>
        /// <returns></returns>
        public static async Task CopyFileAsync(string sourcePath, string destinationPath)
        {
            try
            {
                // Read access only, sharing with writers, so a read-only file or one held open by
                // a running browser is still copied.
                using (Stream source = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // File.Create truncates an existing destination file.
                    using (Stream destination = File.Create(destinationPath))
                    {
                        await source.CopyToAsync(destination);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and passed on, so the caller learns that this file was
                // skipped or left partly written.
                Log.Write(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or throws. The WPF dialog returns bool?, hence
        /// the comparison with true.
        /// </summary>
        internal static string GetFilePath()
        {
            string fileName = null;
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = "Javascript files (*.js)|*.js"
                };
                if (openFileDialog.ShowDialog() == true)
                {
                    fileName = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return fileName;
        }
    }
}
