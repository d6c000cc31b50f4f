/*
 * Holds one file's path, text content, modification time and source identifier, and derives the
 * extension from the path each time it is read. The three-argument constructor uses the path as
 * the source identifier.
 */
using System;
using System.IO;

namespace TormeRa
{
        public class FileData
        {
            public string filePath { get; set; }
            public string fileContent { get; set; }
            public DateTime fileDateModified { get; set; }
            public string sourceId { get; set; }

            public string fileExtension => Path.GetExtension(filePath);

            public FileData()
            {
            }

            public FileData(string filePath, string fileContent, DateTime fileDateModified)
                : this(filePath, fileContent, fileDateModified, filePath)
            {
            }

            public FileData(string filePath, string fileContent, DateTime fileDateModified, string sourceId)
            {
                this.filePath = filePath;
                this.fileContent = fileContent;
                this.fileDateModified = fileDateModified;
                // A null, empty or whitespace source identifier falls back to the path, so at
                // construction sourceId is never blank unless the path is.
                this.sourceId = string.IsNullOrWhiteSpace(sourceId) ? filePath : sourceId;
            }
        }
    }
