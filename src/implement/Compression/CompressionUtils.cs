/*
 * Gzip and zip helpers that catch any exception, log it and return false. Compression writes a .gz
 * file into a chosen folder; the two gunzip forms read a file or a byte array; zip extraction
 * writes entries under a folder after IsInsideFolder confirms that each entry path stays within
 * it.
 */
using implement.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace implement.Compression
{
    public static class CompressionUtils
    {
        /// <summary>
        /// Names the result after the source file plus .gz and creates the folder if it is missing.
        /// Returns false with a log line on a null or empty argument, a path with no separator, a
        /// source that already ends in .gz, or any thrown error.
        /// </summary>
        public static bool TryCompress(FileInfo sourceFile, string destPath)
        {
            if (sourceFile == null || string.IsNullOrEmpty(destPath))
            {
                Log.Logger.LogError(string.Format("{0} {1}", (sourceFile == null ? "null" : "not null"), destPath));
                return false;
            }

            try
            {
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }

                // The name is the text after the last separator of the full path, so x.log in
                // folder logs becomes x.log.gz inside destPath.
                int index = sourceFile.FullName.LastIndexOf(Path.DirectorySeparatorChar);
                if (-1 == index)
                {
                    Log.Logger.LogError(string.Format("{0}", sourceFile.FullName));
                    return false;
                }

                string fileName = sourceFile.FullName.Substring(index + 1);
                if (string.IsNullOrEmpty(fileName))
                {
                    Log.Logger.LogError(string.Format("{0} {1}", index, sourceFile.FullName));
                    return false;
                }

                using (FileStream fileStream = sourceFile.OpenRead())
                {
                    // Extension keeps its case, so only a lowercase .gz is refused. The source is
                    // already open at this point, and the using block closes it.
                    if (".gz" == sourceFile.Extension)
                    {
                        Log.Logger.LogError(string.Format("{0}", sourceFile));
                        return false;
                    }

                    // The output path is joined with a backslash, and File.Create overwrites any
                    // file already there.
                    using (FileStream compressedFileStream = File.Create(destPath + "\\" + fileName + ".gz"))
                    {
                        using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                        {
                            fileStream.CopyTo(compressionStream);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Logger.LogException(e);
            }

            return false;
        }

        /// <summary>
        /// Gunzips the file at sourceFile into the file destPath and creates its parent folder
        /// first.
        /// </summary>
        public static bool TryDecompress(string sourceFile, string destPath)
        {
            if (string.IsNullOrEmpty(sourceFile) || string.IsNullOrEmpty(destPath))
            {
                Log.Logger.LogError(string.Format("{0} {1}", sourceFile, destPath));
                return false;
            }

            try
            {
                using (FileStream sourceStream = File.Open(sourceFile, FileMode.Open))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath)));

                    using (FileStream destinationStream = File.Create(destPath))
                    {
                        using (GZipStream compressionStream = new GZipStream(sourceStream, CompressionMode.Decompress))
                        {
                            compressionStream.CopyTo(destinationStream);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Logger.LogException(e);
            }

            return false;
        }

        /// <summary>
        /// decompressData stays null unless the whole stream decodes.
        /// </summary>
        public static bool TryDecompress(byte[] gzData, out byte[] decompressData)
        {
            decompressData = null;

            if (gzData == null || gzData.Length == 0)
            {
                Log.Logger.LogError(string.Format("{0} {1}", gzData == null ? "null" : "not null", gzData == null ? 0 : gzData.Length));
                return false;
            }

            try
            {
                using (MemoryStream memoryStream = new MemoryStream(gzData))
                {
                    using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                    {
                        using (var streamReader = new StreamReader(gZipStream, System.Text.Encoding.UTF8))
                        {
                            using (MemoryStream finalMemoryStream = new MemoryStream())
                            {
                                // Only the reader's base stream, the GZipStream itself, is copied,
                                // so the bytes come out raw and are never decoded as UTF-8.
                                streamReader.BaseStream.CopyTo(finalMemoryStream);
                                decompressData = finalMemoryStream.ToArray();
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Logger.LogException(e);
            }

            return false;
        }

        /// <summary>
        /// Extracts every entry, overwrites files with the same name, and lists in files the entry
        /// paths it wrote. Entries that would land outside the folder are logged and skipped, and
        /// because they are not counted the result is then false, even though the other entries are
        /// extracted. A thrown error also gives false, with files holding what was written before
        /// it.
        /// </summary>
        public static bool TryDecompress(string zipFilePath, string destinationFolderPath, out List<string> files)
        {
            files = new List<string>();
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                {
                    int count = archive.Entries.Count;
                    int index = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string completeFileName = Path.Combine(destinationFolderPath, entry.FullName);
                        if (!IsInsideFolder(destinationFolderPath, completeFileName))
                        {
                            Log.Logger.LogError(string.Format("{0} {1}", destinationFolderPath, entry.FullName));
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(completeFileName)));
                        // A folder entry has no name of its own: its folder is made above.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // Folder entries count as handled, so index reaches count when no
                            // entry is skipped.
                            ++index;
                            continue;
                        }

                        using (Stream s = entry.Open())
                        {
                            using (FileStream outstream = new FileStream(completeFileName, FileMode.Create))
                            {
                                s.CopyTo(outstream);
                                files.Add(entry.FullName);
                                ++index;
                            }
                        }
                    }

                    return count == index;
                }
            }
            catch (Exception e)
            {
                Log.Logger.LogException(e);
            }

            return false;
        }

        /// <summary>
        /// Compares full paths. The trailing separator added to folder stops a sibling such as out2
        /// from passing as inside out, and an entry like ../x.txt fails because its full path
        /// leaves the folder. An empty folder means the current directory, and case is ignored.
        /// </summary>
        internal static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    };
}
