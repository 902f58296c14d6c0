using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Stealth.Helpers
{
    /// <summary>
    /// Finds folders that have at least one direct subfolder containing a "Preferences" file.
    /// </summary>
    public class ChromiumRootScanner
    {
        /// <summary>
        /// Matched by folder name only and case-insensitively, so a folder named "windows" is
        /// skipped at any depth.
        /// </summary>
        private static readonly HashSet<string> ExcludedFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "$recycle.bin", "windows", "program files", "program files (x86)", "programdata", "system volume information"
        };

        /// <summary>
        /// Returns an empty list if rootPath does not exist. A cancel during the scan returns the
        /// roots found so far.
        /// </summary>
        public static async Task<List<string>> ScanForUserDataRootsAsync(
            string rootPath,
            int maxDepth = 5,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            var discoveredRoots = new List<string>();
            int checkedFoldersCount = 0;

            if (!Directory.Exists(rootPath))
                return discoveredRoots;

            await Task.Run(() =>
            {
                ScanRecursive(rootPath, 0, maxDepth, discoveredRoots, ref checkedFoldersCount, progress, cancellationToken);
            }, cancellationToken);

            return discoveredRoots;
        }

        private static void ScanRecursive(
            string currentDir,
            int currentDepth,
            int maxDepth,
            List<string> results,
            ref int checkedFoldersCount,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            // rootPath is depth 0, so the default of 5 looks five levels below it.
            if (cancellationToken.IsCancellationRequested || currentDepth > maxDepth)
                return;

            // Any error in one folder abandons that folder and its subtree silently. Sibling
            // folders still continue.
            try
            {
                // A drive root such as "C:\" gives an empty name, so it is never excluded.
                string dirName = Path.GetFileName(currentDir);
                
                // Skip excluded system folders
                if (ExcludedFolderNames.Contains(dirName))
                    return;

                Interlocked.Increment(ref checkedFoldersCount);
                if (progress != null)
                {
                    progress.Report(checkedFoldersCount);
                }

                string[] subDirectories = Directory.GetDirectories(currentDir, "*", SearchOption.TopDirectoryOnly);
                bool hasProfileSubdir = false;

                foreach (var subDir in subDirectories)
                {
                    // Junctions and symlinks are skipped to avoid loops and scanning the same
                    // folder twice.
                    var subDirInfo = new DirectoryInfo(subDir);
                    // Skip reparse points (symlinks/junctions)
                    if ((subDirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        continue;

                    // Check if subdir has 'Preferences'
                    if (File.Exists(Path.Combine(subDir, "Preferences")))
                    {
                        hasProfileSubdir = true;
                        break;
                    }
                }

                // A matched folder is not descended into, so roots nested inside it are never
                // reported.
                if (hasProfileSubdir)
                {
                    lock (results)
                    {
                        results.Add(currentDir);
                    }
                    // Do not scan deeper into this root
                    return;
                }

                // A folder at maxDepth is still tested for profile subfolders; only further
                // descent stops.
                if (currentDepth == maxDepth)
                    return;

                // Continue recursion
                foreach (var subDir in subDirectories)
                {
                    var subDirInfo = new DirectoryInfo(subDir);
                    if ((subDirInfo.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                    {
                        ScanRecursive(subDir, currentDepth + 1, maxDepth, results, ref checkedFoldersCount, progress, cancellationToken);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Expected for virtual/protected folders
            }
            catch (Exception)
            {
                // Ignore other access or path errors
            }
        }
    }
}
