/*
 * Collects the paths of files whose extension is in a given set. It starts at one folder and, when
 * asked, walks its subfolders breadth-first. GetFilesList resets the shared cap flag, builds the
 * extension set from the options and hands off to EnumerateAllFiles, which reports an early stop
 * through that flag. A failure in one folder goes to the error callback with the path and message,
 * and the walk carries on. Linked folders are left out through ShouldSkipLinkedDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TormeRa
{
        public class FileEnumerator
        {
            private readonly Action<string, string> _logError;
            /// <summary>
            /// Set to 1 when the walk stops early at the file cap. Only GetFilesList resets it to
            /// 0, so a direct call to EnumerateAllFiles can leave an earlier 1 in place.
            /// </summary>
            private int _maxFilesReached = 0; 

            public int MaxFilesReached => _maxFilesReached;

            public FileEnumerator(Action<string, string> logError)
            {
                _logError = logError;
            }

            /// <summary>
            /// Returns the found paths and copies the cap flag to maxFilesReached. Null options are
            /// replaced by defaults. An exception that escapes is logged against folderPath and
            /// yields null with the flag set to 0, so callers must check for null as well as for an
            /// empty list.
            /// </summary>
            public List<string> GetFilesList(string folderPath, int maxFiles, FileEnumerationOptions options, out int maxFilesReached)
            {
                _maxFilesReached = 0;
                options = options ?? new FileEnumerationOptions();
                var extensions = options.BuildExtensionSet();

                try
                {
                    var filesList = EnumerateAllFiles(folderPath, extensions, maxFiles, options.IncludeSubfolders);
                    maxFilesReached = _maxFilesReached;
                    return filesList;
                }
                catch (Exception ex)
                {
                    _logError?.Invoke(folderPath, ex.Message);
                    maxFilesReached = 0;
                    return null;
                }
            }

            /// <summary>
            /// Reads the top folder's files first. It then uses enumSubdirsList as a growing queue:
            /// each visited folder's children are appended and later listed at their own index,
            /// which gives breadth-first order without recursion.
            /// </summary>
            public List<string> EnumerateAllFiles(string path, ISet<string> extensions, int maxFiles, bool includeSubfolders)
            {
                int filesCount = 0;
                var enumSubdirsList = new List<string> { path };
                int enumSubdirsCount = 1;
                var filesList = new List<string>();

                // The cap allows 10% over maxFiles. With maxFiles 100 the walk stops after the
                // 110th match, and with maxFiles 0 it stops after the first match.
                double break_coeff = maxFiles * 1.1;

                // A null or empty set matches nothing, so no folder is read at all.
                if (extensions == null || extensions.Count == 0)
                {
                    return filesList;
                }

                try
                {
                    var files = Directory.EnumerateFiles(path);
                    foreach (string file in files)
                    {
                        // Extensions are compared in lower case without the dot, so the set must
                        // hold entries like "txt". Files with no extension never match.
                        string fileExt = GetFileExtension(file);
                        if (!string.IsNullOrEmpty(fileExt) && extensions.Contains(fileExt))
                        {
                            filesList.Add(file);
                            filesCount += 1;

                            if (filesCount >= break_coeff)
                            {
                                _maxFilesReached = 1;
                                return filesList;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading the top folder's files does not stop the subfolder
                    // walk below.
                    _logError?.Invoke(path, ex.Message);
                    // Continue
                }

                if (!includeSubfolders)
                {
                    return filesList;
                }

                // enumSubdirsCount grows inside the loop, so folders queued in one pass are
                // visited in later passes. The loop ends once no new folders appear.
                for (int i = 0; i < enumSubdirsCount; i++)
                {
                    try
                    {
                        var subdirs = Directory.EnumerateDirectories(enumSubdirsList[i], "*", SearchOption.TopDirectoryOnly);
                        foreach (string subdir in subdirs)
                        {
                            // A skipped folder is neither read nor queued, so nothing beneath a
                            // link is visited.
                            if (ShouldSkipLinkedDirectory(subdir))
                            {
                                continue;
                            }

                            // Each subfolder's files are read as soon as it is found, so its later
                            // visit only lists its own children.
                            enumSubdirsList.Add(subdir);
                            enumSubdirsCount += 1;

                            try
                            {
                                var files = Directory.EnumerateFiles(subdir);
                                foreach (string file in files)
                                {
                                    string fileExt = GetFileExtension(file);
                                    if (!string.IsNullOrEmpty(fileExt) && extensions.Contains(fileExt))
                                    {
                                        filesList.Add(file);
                                        filesCount += 1;

                                        if (filesCount >= break_coeff)
                                        {
                                            _maxFilesReached = 1;
                                            return filesList;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logError?.Invoke(subdir, ex.Message);
                                // Continue
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // If listing children fails partway, the children already queued stay
                        // queued and this folder's remaining children are left out.
                        _logError?.Invoke(enumSubdirsList[i], ex.Message);
                        // Continue
                    }
                }
                return filesList;
            }

            private string GetFileExtension(string filePath)
            {
                // Path.GetExtension keeps the leading dot, so "Report.TXT" gives ".TXT", which
                // becomes "txt". ToLower follows the current culture.
                return Path.GetExtension(filePath).Replace(".", "").ToLower();
            }

            private bool ShouldSkipLinkedDirectory(string directoryPath)
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(directoryPath);
                    // Reparse points, such as symbolic links and junctions, can point back up the
                    // tree and would make the walk loop.
                    if ((attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        _logError?.Invoke(directoryPath, "Linked folder skipped to avoid recursive traversal.");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A folder whose attributes cannot be read is skipped as well.
                    _logError?.Invoke(directoryPath, ex.Message);
                    return true;
                }

                return false;
            }
        }
    }
