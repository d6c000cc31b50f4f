/*
 * Picks a reader for a path by its extension and delegates reading to it. The readers are copied
 * once into a list and asked in registration order, so the first whose CanRead accepts the
 * lowercased, dot-free extension wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TormeRa.Readers
{
    public class FileReaderRegistry
    {
        private readonly IReadOnlyList<IFileReader> _readers;

        public FileReaderRegistry(IEnumerable<IFileReader> readers)
        {
            if (readers == null)
            {
                throw new ArgumentNullException(nameof(readers));
            }

            _readers = readers.ToList();
        }

        public IFileReader GetReader(string filePath)
        {
            // Only the last extension counts: "backup.tar.GZ" is offered as "gz". A path with no
            // extension returns null without asking any reader.
            var extension = Path.GetExtension(filePath)?.TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(extension))
            {
                return null;
            }

            for (int i = 0; i < _readers.Count; i++)
            {
                if (_readers[i].CanRead(extension))
                {
                    return _readers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Name of the concrete IFileReader type that handles the given path, or
        /// null if no reader is registered for its extension.
        /// </summary>
        public string GetReaderName(string filePath)
        {
            return GetReader(filePath)?.GetType().Name;
        }

        public string ReadFile(string filePath)
        {
            var reader = GetReader(filePath);
            return reader?.ReadText(filePath);
        }
    }
}
