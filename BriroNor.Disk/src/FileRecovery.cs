using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BriroNor.Disk;

/// <summary>Saves chosen files of a volume into a folder, in their folder tree and with their times.</summary>
public static class FileRecovery
{
    private static readonly char[] Invalid = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Writes each file under <paramref name="folder"/> at its path in the volume. With a limit, at most that many
    /// files of one folder are written. A file that cannot be read is reported and skipped; a write that fails (a
    /// full destination) or a stop ends the save with its exception.
    /// </summary>
    public static RecoveryResult Save(FileSystem fs, IEnumerable<FsNode> files, string folder, int? limit,
        IProgress<RecoveryProgress>? progress = null, CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        var result = new RecoveryResult();
        var perFolder = new Dictionary<FsNode, int>();
        var chosen = new List<FsNode>();
        foreach (var file in files)
        {
            var parent = file.Parent ?? fs.Root;
            perFolder.TryGetValue(parent, out var count);
            if (count >= limit)
            {
                result.SkippedByLimit++;
                continue;
            }
            perFolder[parent] = count + 1;
            chosen.Add(file);
        }
        var totalBytes = chosen.Sum(f => f.Size);
        var made = new Dictionary<FsNode, string>();
        foreach (var file in chosen)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new(result.Saved + result.Failed, chosen.Count, result.Bytes, totalBytes, file.Path));
            var path = FreeName(Path.Combine(FolderFor(file.Parent ?? fs.Root, folder, made), SafeName(file.Name)));
            // Unbuffered, so a failed write shows in Write and not later when the file is closed.
            var output = new Output(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1));
            try
            {
                using (output) fs.CopyTo(file, output, ct);
            }
            catch (Exception e) when (!output.Failed && e is not OperationCanceledException)
            {
                // The error came from reading the volume: the file is reported and the save goes on.
                File.Delete(path);
                result.Failed++;
                result.Errors.Add($"{file.Path}: {e.Message}");
                continue;
            }
            catch
            {
                // A stop, or a destination that took no more, ends the save; the unfinished file is removed.
                File.Delete(path);
                throw;
            }
            SetTimes(path, file);
            result.Saved++;
            result.Bytes += output.Written;
        }
        result.Elapsed = clock.Elapsed;
        progress?.Report(new(result.Saved + result.Failed, chosen.Count, result.Bytes, totalBytes, ""));
        return result;
    }

    // The destination of a volume folder, made on first use. Where a file already holds its name, a free name
    // beside it is taken.
    private static string FolderFor(FsNode node, string folder, Dictionary<FsNode, string> made)
    {
        if (made.TryGetValue(node, out var path)) return path;
        path = node.Parent is null ? folder : Path.Combine(FolderFor(node.Parent, folder, made), SafeName(node.Name));
        if (node.Parent is not null && File.Exists(path)) path = FreeName(path);
        Directory.CreateDirectory(path);
        return made[node] = path;
    }

    // An existing file is never overwritten: "a.txt" becomes "a (2).txt", then "a (3).txt" and so on.
    private static string FreeName(string path)
    {
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        var extension = Path.GetExtension(path);
        for (var i = 2; Path.Exists(path); i++) path = $"{stem} ({i}){extension}";
        return path;
    }

    // Characters the destination refuses become "_". Windows also drops trailing dots and spaces, and keeps
    // device names such as CON for itself.
    private static string SafeName(string name)
    {
        var safe = string.Concat(name.Select(c => Invalid.Contains(c) ? '_' : c));
        if (OperatingSystem.IsWindows())
        {
            safe = safe.TrimEnd('.', ' ');
            if (Regex.IsMatch(safe, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\.|$)", RegexOptions.IgnoreCase)) safe = "_" + safe;
        }
        return safe is "" or "." or ".." ? "_" : safe;
    }

    // Set after the data is written, since writing changes them. A time the destination refuses is left: the
    // data is what matters.
    private static void SetTimes(string path, FsNode file)
    {
        try
        {
            if (file.Created is { } created) File.SetCreationTime(path, created);
            if (file.Modified is { } modified) File.SetLastWriteTime(path, modified);
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
    }

    // Passes the data on to the saved file and notes a failed write, so a full destination is told apart from a
    // file that could not be read.
    private sealed class Output(FileStream file) : Stream
    {
        public bool Failed { get; private set; }
        public long Written { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Flush() => file.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            try { file.Write(buffer, offset, count); }
            catch { Failed = true; throw; }
            Written += count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) file.Dispose();
            base.Dispose(disposing);
        }
    }
}
