/*
 * Writes and reads the cache's binary index and shard files over a stream the caller owns and
 * closes. FolderCacheService writes every shard first and the index last, and reads the index
 * before the shards it names. A shard holds its signature and file count, then per file the path,
 * date, source id, a has-text flag and the text. Damage shows as InvalidDataException, or as
 * EndOfStreamException when the data runs out; the service's load turns either into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TormeRa.Cache;

/// <summary>
/// Writes and reads the cache's two kinds of file: the index (format version, file count and
/// shard count) and the shards (the files' paths, dates and text). Each starts with its own
/// signature, so a foreign or damaged file is refused with an InvalidDataException.
/// </summary>
public class FolderCacheSerializer
{
    /// <summary>
    /// Written into every index; ReadIndex returns it unchecked, and LoadValidated refuses any
    /// other value when RequireCurrentVersion is set.
    /// </summary>
    public const int CurrentFormatVersion = 6;

    private static readonly byte[] IndexSignature = Encoding.ASCII.GetBytes("TRCI");
    private static readonly byte[] ShardSignature = Encoding.ASCII.GetBytes("TRCS");

    public void WriteIndex(Stream stream, int fileCount, int shardCount)
    {
        // leaveOpen is true, so disposing the writer flushes it but leaves the caller's stream
        // open.
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(IndexSignature);
        writer.Write(CurrentFormatVersion);
        writer.Write(fileCount);
        writer.Write(shardCount);
    }

    /// <summary>Returns the index's version, file count and shard count.</summary>
    public (int Version, int FileCount, int ShardCount) ReadIndex(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        ExpectSignature(reader, IndexSignature);
        int version = reader.ReadInt32();
        int fileCount = reader.ReadInt32();
        int shardCount = reader.ReadInt32();
        if (fileCount < 0 || shardCount < 0)
        {
            throw new InvalidDataException("The cache index is damaged.");
        }

        return (version, fileCount, shardCount);
    }

    public void WriteShard(Stream stream, IReadOnlyList<FileData> files, bool metadataOnly, int maxContentCharacters)
    {
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(ShardSignature);
        writer.Write(files.Count);
        foreach (var file in files)
        {
            var content = metadataOnly ? null : file.fileContent;
            // Cuts long text, e.g. 25 characters with a limit of 10 keeps the first 10; Math.Max
            // turns a negative limit into an empty text.
            if (content != null && content.Length > maxContentCharacters)
            {
                content = content.Substring(0, Math.Max(0, maxContentCharacters));
            }

            writer.Write(file.filePath ?? string.Empty);
            writer.Write(file.fileDateModified.ToBinary());
            writer.Write(file.sourceId ?? string.Empty);
            // The flag keeps null text apart from empty text: null is written as an empty string
            // with false, and ReadShard turns it back into null. Null paths and source ids come
            // back as empty strings.
            writer.Write(content != null);
            writer.Write(content ?? string.Empty);
        }
    }

    /// <summary>Reads a shard; a file whose text is longer than maxContentLength is refused.</summary>
    public List<FileData> ReadShard(Stream stream, int maxContentLength)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        ExpectSignature(reader, ShardSignature);
        int count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException("The cache shard is damaged.");
        }

        // The capacity is capped so a damaged count cannot reserve a huge list; a count larger
        // than the data ends in EndOfStreamException from the reads.
        var files = new List<FileData>(Math.Min(count, 100_000));
        for (int i = 0; i < count; i++)
        {
            var path = reader.ReadString();
            var modified = DateTime.FromBinary(reader.ReadInt64());
            var sourceId = reader.ReadString();
            bool hasContent = reader.ReadBoolean();
            var content = reader.ReadString();
            if (content.Length > maxContentLength)
            {
                throw new InvalidDataException("A cached text is longer than the limit.");
            }

            files.Add(new FileData(path, hasContent ? content : null, modified, sourceId));
        }

        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("The cache shard has trailing data.");
        }

        return files;
    }

    private static void ExpectSignature(BinaryReader reader, byte[] signature)
    {
        // ReadBytes returns fewer bytes at the end of the stream, so a file shorter than the
        // signature fails the comparison instead of throwing.
        var read = reader.ReadBytes(signature.Length);
        if (!read.AsSpan().SequenceEqual(signature))
        {
            throw new InvalidDataException("The file is not a TormeRa cache file.");
        }
    }
}
