/*
 * Round-trips data through CompressionUtils: gzip bytes in memory, a file gzipped into a folder
 * and back, and zip extraction into a folder. Each test sets Log.Logger before calling
 * CompressionUtils. The zip-escape test gives its logger a line sink so it can check the error
 * line that gets written.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using implement;
using implement.Compression;
using SelviFen.Scripts.App.Diag.Logger;
using Xunit;

public class CompressionUtilsTests
{
    [Fact]
    public void GzippedBytesComeBack()
    {
        Log.Logger = new DiagLogger();
        var original = Encoding.UTF8.GetBytes("gzip me, gzip me");
        var gz = new MemoryStream();
        // The GZipStream must be disposed before gz.ToArray, because the gzip footer is written
        // only on close; the using block does that.
        using (var zip = new GZipStream(gz, CompressionMode.Compress))
        {
            zip.Write(original, 0, original.Length);
        }

        Assert.True(CompressionUtils.TryDecompress(gz.ToArray(), out byte[] back));
        Assert.Equal(original, back);
        // Three bytes with no gzip header give false, not an exception.
        Assert.False(CompressionUtils.TryDecompress(new byte[] { 1, 2, 3 }, out back));
    }

    [Fact]
    public void GzippedFileComesBack()
    {
        Log.Logger = new DiagLogger();
        using (var run = new DiagRun())
        {
            var source = Path.Combine(run.Root, "lnc.log");
            File.WriteAllText(source, "launcher log");

            Assert.True(CompressionUtils.TryCompress(new FileInfo(source), Path.Combine(run.Root, "gz")));
            var back = Path.Combine(run.Root, "back", "lnc.log");
            // TryCompress names its output after the source with .gz added, inside the given
            // folder. The back folder does not exist yet, so TryDecompress must create it for the
            // read below to pass.
            Assert.True(CompressionUtils.TryDecompress(Path.Combine(run.Root, "gz", "lnc.log.gz"), back));

            Assert.Equal("launcher log", File.ReadAllText(back));
        }
    }

    [Fact]
    public void ZipExtractionSkipsAnEntryOutsideTheFolder()
    {
        var lines = new List<string>();
        var logger = new DiagLogger();
        logger.Init(null, lines.Add);
        Log.Logger = logger;
        using (var run = new DiagRun())
        {
            var zipPath = Path.Combine(run.Root, "files.zip");
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // If extracted as named, ../escape.txt would land in run.Root, one level above
                // dest.
                foreach (var name in new[] { "../escape.txt", "inside/a.txt" })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
                }
            }
            var dest = Path.Combine(run.Root, "out");

            // One refused entry makes the whole call false, yet the good entry is still extracted
            // and listed in files.
            Assert.False(CompressionUtils.TryDecompress(zipPath, dest, out List<string> files));

            Assert.Equal(new[] { "inside/a.txt" }, files);
            Assert.Equal("inside/a.txt", File.ReadAllText(Path.Combine(dest, "inside", "a.txt")));
            Assert.False(File.Exists(Path.Combine(run.Root, "escape.txt")));
            Assert.Single(lines, l => l.Contains("[ERROR]") && l.Contains("../escape.txt"));
        }
    }

    [Fact]
    public void ZipExtractionMakesTheFolderEntries()
    {
        Log.Logger = new DiagLogger();
        using (var run = new DiagRun())
        {
            var zipPath = Path.Combine(run.Root, "logs.zip");
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // Entries ending in / are folders. They are left out of files, but an empty one
                // must still be created.
                archive.CreateEntry("logs/");
                archive.CreateEntry("logs/empty/");
                using (var writer = new StreamWriter(archive.CreateEntry("logs/a.txt").Open())) writer.Write("a");
            }
            var dest = Path.Combine(run.Root, "out");

            Assert.True(CompressionUtils.TryDecompress(zipPath, dest, out List<string> files));

            Assert.Equal(new[] { "logs/a.txt" }, files);
            Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "logs", "a.txt")));
            Assert.True(Directory.Exists(Path.Combine(dest, "logs", "empty")));
        }
    }
}
