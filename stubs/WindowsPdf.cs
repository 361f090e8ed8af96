/*
 * Stand-in for the Windows-only PDF API (Windows.Data.Pdf, Windows.Storage, Windows.Storage.Streams)
 * with only the members that Engine.Import and Engine.Render call. It hands the work on to
 * Debian's poppler-utils: pdfinfo gives the page count and each page's size in points, and
 * pdftoppm renders one page as PNG at the requested width.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; private set; } = "";
        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile { Path = System.IO.Path.GetFullPath(path) }) : throw new FileNotFoundException("File not found.", path);
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>Holds rendered bytes in memory.</summary>
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Buffer = new();
        public ulong Size => (ulong)Buffer.Length;
        public void Seek(ulong position) => Buffer.Position = (long)position;
        public Stream GetInputStreamAt(ulong position) => new MemoryStream(Buffer.ToArray(), (int)position, (int)(Buffer.Length - (long)position));
        public void Dispose() => Buffer.Dispose();
    }

    public sealed class DataReader(Stream input) : IDisposable
    {
        byte[] loaded = [];
        public async Task<uint> LoadAsync(uint count)
        {
            var chunk = new byte[count];
            int total = 0, read;
            while (total < count && (read = await input.ReadAsync(chunk, total, (int)count - total)) > 0) total += read;
            loaded = chunk.Take(total).ToArray();
            return (uint)total;
        }
        /// <summary>
        /// Copies only as many bytes as were loaded and leaves the rest of the buffer as it was.
        /// The Windows DataReader.ReadBytes throws when fewer bytes are loaded than the buffer
        /// needs.
        /// </summary>
        public void ReadBytes(byte[] buffer) => Array.Copy(loaded, buffer, Math.Min(loaded.Length, buffer.Length));
        public void Dispose() => input.Dispose();
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Storage;
    using Windows.Storage.Streams;

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    public sealed class PdfDocument
    {
        string file = "";
        List<SizeF> sizes = [];
        public uint PageCount => (uint)sizes.Count;

        public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            var info = System.Text.Encoding.UTF8.GetString(await Poppler.Run("pdfinfo", "-f", "1", "-l", int.MaxValue.ToString(CultureInfo.InvariantCulture), file.Path));
            var sizes = Regex.Matches(info, @"^Page\s+\d+\s+size:\s+([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline).Cast<Match>()
                .Select(m => new SizeF(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();
            if (sizes.Count == 0) throw new IOException("PDF has no readable pages: " + file.Path);
            return new PdfDocument { file = file.Path, sizes = sizes };
        }

        public PdfPage GetPage(uint index) => index < PageCount ? new PdfPage(file, index, sizes[(int)index]) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class PdfPage(string file, uint index, SizeF size) : IDisposable
    {
        /// <summary>Page size in points.</summary>
        public SizeF Size => size;

        /// <summary>Writes the page as PNG, DestinationWidth pixels wide with the height in proportion.</summary>
        public async Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
        {
            string page = (index + 1).ToString(CultureInfo.InvariantCulture);
            var png = await Poppler.Run("pdftoppm", "-f", page, "-l", page, "-png", "-singlefile", "-scale-to-x", options.DestinationWidth.ToString(CultureInfo.InvariantCulture), "-scale-to-y", "-1", file);
            stream.Buffer.Write(png, 0, png.Length);
        }

        /// <summary>
        /// Does nothing in this stub, where the page holds only a path, an index and a size. The
        /// Windows PdfPage releases its page here.
        /// </summary>
        public void Dispose() { }
    }

    static class Poppler
    {
        /// <summary>Runs a poppler-utils program and returns what it wrote to standard output.</summary>
        public static async Task<byte[]> Run(string program, params string[] args)
        {
            var start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start) ?? throw new IOException(program + " did not start.");
            var error = process.StandardError.ReadToEndAsync();
            using var output = new MemoryStream();
            await process.StandardOutput.BaseStream.CopyToAsync(output);
            process.WaitForExit();
            if (process.ExitCode != 0) throw new IOException(program + " failed: " + (await error).Trim());
            return output.ToArray();
        }
    }
}
