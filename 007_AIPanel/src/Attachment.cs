using System;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;

namespace AIPanel
{
    /// <summary>
    /// A file the user has attached to the next prompt — either a text file read from disk and
    /// sent to the model verbatim, or an image the model can see.
    /// </summary>
    /// <remarks>
    /// Text is inlined into the prompt text, while an image's bytes travel separately as base64
    /// data — see <see cref="BuildWrapped"/>.
    /// </remarks>
    public sealed class Attachment
    {
        /// <summary>Largest file a text attachment will read, in bytes, `1 MB`. Bounds what one file adds to the prompt.</summary>
        public const long MaxSizeBytes = 1024 * 1024;

        /// <summary>Largest model-visible image, in bytes, `5 MiB`.</summary>
        public const long MaxImageSizeBytes = 5 * 1024 * 1024;

        BitmapImage _thumbnail;
        bool _thumbnailCreated;

        Attachment(string fileName, string filePath, string content)
        {
            FileName = fileName;
            FilePath = filePath;
            Content = content;
            Kind = AttachmentKind.Text;
            MediaType = string.Empty;
            Base64Data = string.Empty;
        }

        Attachment(string fileName, string filePath, string mediaType, string base64Data)
        {
            FileName = fileName;
            FilePath = filePath;
            Content = string.Empty;
            Kind = AttachmentKind.Image;
            MediaType = mediaType;
            Base64Data = base64Data;
        }

        /// <summary>Name shown in the UI, without the path (e.g. "App.xaml.cs").</summary>
        public string FileName { get; }

        /// <summary>Full path of the file.</summary>
        public string FilePath { get; }

        /// <summary>What kind of payload this attachment carries, and what the model receives for it. Failures are <c>string</c> errors from <see cref="TryLoad"/>, not attachments.</summary>
        public AttachmentKind Kind { get; }

        /// <summary>True when the model sees the file as an image rather than as inlined text.</summary>
        public bool IsImage => Kind == AttachmentKind.Image;

        /// <summary>
        /// The file's text, sent to the model verbatim (wrapped by <see cref="BuildWrapped"/>).
        /// Empty for an image — its bytes live in <see cref="Base64Data"/> instead.
        /// </summary>
        public string Content { get; }

        /// <summary>Media type the model should expect with <see cref="Base64Data"/> (`image/png`, `image/jpeg`, `image/gif` or `image/webp`); empty for a text attachment.</summary>
        public string MediaType { get; }

        /// <summary>The image bytes encoded as base64; empty for a text attachment.</summary>
        public string Base64Data { get; }

        /// <summary>
        /// Reads an attachment from disk — image or text, detected by its first bytes, not by the
        /// filename — rejecting what can't sensibly be sent: big text/code/config files (over
        /// <see cref="MaxSizeBytes"/>), oversized images (PNG, JPEG, GIF, WebP over
        /// <see cref="MaxImageSizeBytes"/>), and binary files (a NUL byte in the first 8 KB is
        /// taken as the giveaway).
        /// </summary>
        /// <param name="path">The file to read.</param>
        /// <param name="attachment">The loaded attachment, when this returns true.</param>
        /// <param name="error">Why the file was rejected — a message the caller can show — when this returns false.</param>
        public static bool TryLoad(string path, out Attachment attachment, out string error)
        {
            attachment = null;
            error = null;

            try
            {
                var fileInfo = new FileInfo(path);
                if (!fileInfo.Exists)
                {
                    error = "file not found";
                    return false;
                }

                // Only the first 12 bytes are read to classify the file, so an oversized image is
                // rejected before its body is ever loaded.
                var header = ReadHeader(path);
                var imageMediaType = DetectImageMediaType(header);
                if (imageMediaType != null)
                {
                    // Images are checked against their own, larger limit; the text limit below
                    // never applies to a file whose header matched an image signature.
                    if (fileInfo.Length > MaxImageSizeBytes)
                    {
                        error = "too large (" + FormatSize(fileInfo.Length) + "); the image limit is " + FormatSize(MaxImageSizeBytes);
                        return false;
                    }

                    attachment = FromImageBytes(File.ReadAllBytes(path), imageMediaType, Path.GetFileName(path), path);
                    return true;
                }

                // The size check runs before reading the whole file, so a huge non-image file is
                // refused without loading it into memory.
                if (fileInfo.Length > MaxSizeBytes)
                {
                    error = "too large (" + FormatSize(fileInfo.Length) + "); the limit is " + FormatSize(MaxSizeBytes);
                    return false;
                }

                var bytes = File.ReadAllBytes(path);
                // The binary check runs only on files that are not a recognised image; a PNG would
                // otherwise be rejected for its NUL bytes.
                if (LooksBinary(bytes))
                {
                    error = "binary files are not supported (text, or PNG/JPEG/GIF/WebP images, only)";
                    return false;
                }

                var content = DecodeText(bytes);
                attachment = new Attachment(Path.GetFileName(path), path, content);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Builds an image attachment from bytes already known to be an image.</summary>
        public static Attachment FromImageBytes(byte[] bytes, string mediaType, string fileName, string filePath = "")
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            // A null path is stored as empty, which makes CreateTranscriptRecord fall back to a
            // name-only record only when the preview directory is blank, not here.
            return new Attachment(fileName, filePath ?? string.Empty, mediaType, Convert.ToBase64String(bytes));
        }

        /// <summary>
        /// Builds an attachment from text already in hand rather than reading it from disk.
        /// Same wrapping as a file attachment, so the agent reads it like the file itself.
        /// </summary>
        public static Attachment FromText(string fileName, string filePath, string content)
        {
            return new Attachment(fileName ?? string.Empty, filePath ?? string.Empty, content ?? string.Empty);
        }

        /// <summary>Leading bytes the file-format signatures below compare against — enough for every signature they check.</summary>
        const int HeaderLength = 12;

        /// <summary>Identifies an image by content, so <see cref="AIPanel.Attachment.TryLoad"/> needs no extension list.</summary>
        public static string DetectImageMediaType(byte[] bytes)
        {
            if (bytes == null) return null;

            // The length guard on each signature keeps a short header from a small file, such as a
            // 3-byte text file, from indexing past its end.
            if (bytes.Length >= 8 &&
                bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
                bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
            {
                return "image/png";
            }

            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return "image/jpeg";

            if (bytes.Length >= 6 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'8' && (bytes[4] == (byte)'7' || bytes[4] == (byte)'9') && bytes[5] == (byte)'a')
                return "image/gif";

            // WebP is a RIFF container, so bytes 4 to 7 (the chunk size) are skipped and only
            // "RIFF" at 0 and "WEBP" at 8 are compared; this is why HeaderLength is 12.
            if (bytes.Length >= 12 &&
                bytes[0] == (byte)'R' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'F' &&
                bytes[8] == (byte)'W' && bytes[9] == (byte)'E' && bytes[10] == (byte)'B' && bytes[11] == (byte)'P')
            {
                return "image/webp";
            }

            return null;
        }

        /// <summary>
        /// The prompt text the agent receives for this attachment: a header naming the file, then a
        /// fenced block — fence language derived from the extension — wrapping <see cref="Content"/>.
        /// For an image, returns a short placeholder instead: the bytes travel separately
        /// (see <see cref="AIPanel.Attachment.Base64Data"/>).
        /// </summary>
        public string BuildWrapped()
        {
            if (IsImage)
                return "Attached image: " + FileName;

            var language = LanguageHint(FileName);
            var builder = new StringBuilder();
            builder.Append("Attached file: ").Append(FileName).Append('\n');
            builder.Append("```").Append(language).Append('\n');
            builder.Append(Content);
            // The closing fence must sit on its own line; without this newline, content ending
            // mid-line would glue the backticks onto its last line and the fence would not close.
            if (Content.Length > 0 && Content[Content.Length - 1] != '\n')
                builder.Append('\n');
            builder.Append("```");
            return builder.ToString();
        }

        /// <summary>
        /// A transcript record for this attachment. A text attachment is just its name; an image is
        /// its bytes copied to a preview file under <paramref name="previewDirectory"/>, so a saved
        /// session can show the image again.
        /// </summary>
        public MessageAttachment CreateTranscriptRecord(string previewDirectory)
        {
            // Only an image with data and a usable directory gets a preview file; everything else
            // records just the name.
            if (!IsImage || string.IsNullOrEmpty(Base64Data) || string.IsNullOrWhiteSpace(previewDirectory))
                return new MessageAttachment(FileName, IsImage, string.Empty);

            try
            {
                Directory.CreateDirectory(previewDirectory);
                // A fresh GUID name per record means two attachments with the same file name never
                // overwrite each other's preview.
                var path = Path.Combine(previewDirectory, Guid.NewGuid().ToString("N") + ExtensionFor(MediaType));
                File.WriteAllBytes(path, Convert.FromBase64String(Base64Data));
                return new MessageAttachment(FileName, isImage: true, previewPath: path);
            }
            catch
            {
                // A failed copy degrades to a name-only record rather than blocking the send.
                return new MessageAttachment(FileName, isImage: true, previewPath: string.Empty);
            }
        }

        /// <summary>File extension matching <paramref name="mediaType"/>, defaulting to `.png` for a media type outside the four <see cref="DetectImageMediaType"/> emits.</summary>
        static string ExtensionFor(string mediaType)
        {
            switch (mediaType)
            {
                case "image/jpeg": return ".jpg";
                case "image/gif":  return ".gif";
                case "image/webp": return ".webp";
                default:           return ".png";
            }
        }

        static byte[] ReadHeader(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var header = new byte[HeaderLength];
                // A single Read may return fewer bytes than asked even before the end of the file;
                // a file shorter than 12 bytes yields a shorter array, which the signature length
                // guards handle.
                var read = stream.Read(header, 0, header.Length);
                if (read == header.Length) return header;
                var copy = new byte[read < 0 ? 0 : read];
                Array.Copy(header, copy, copy.Length);
                return copy;
            }
        }

        /// <summary>A NUL byte in the first 8 KB — but not when a Unicode BOM is present, since that pattern is normal in valid UTF-16 text — means binary content the model can't use as text.</summary>
        static bool LooksBinary(byte[] bytes)
        {
            // UTF-16 text has a NUL in every other byte for ASCII characters, so a BOM exempts the
            // file from the NUL scan; a UTF-16 file without a BOM is still rejected.
            if (HasUnicodeBom(bytes)) return false;

            // Only the first 8000 bytes are scanned, so a NUL after that point goes unnoticed.
            var count = Math.Min(bytes.Length, 8000);
            for (var i = 0; i < count; i++)
            {
                if (bytes[i] == 0)
                    return true;
            }
            return false;
        }

        static bool HasUnicodeBom(byte[] b)
        {
            // UTF-8, UTF-16 LE, UTF-16 BE.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return true;
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return true;
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return true;
            return false;
        }

        static string DecodeText(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var reader = new StreamReader(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), detectEncodingFromByteOrderMarks: true))
            {
                return reader.ReadToEnd();
            }
        }

        static string FormatSize(long bytes)
        {
            // MaxSizeBytes doubles as the megabyte unit here, e.g. 1572864 bytes gives "1.5 MB"
            // and 2048 gives "2 KB".
            if (bytes >= MaxSizeBytes)
                return (bytes / (double)MaxSizeBytes).ToString("0.#") + " MB";
            if (bytes >= 1024)
                return (bytes / 1024.0).ToString("0.#") + " KB";
            return bytes + " B";
        }

        static string LanguageHint(string fileName)
        {
            var extension = Path.GetExtension(fileName)?.ToLowerInvariant();
            switch (extension)
            {
                case ".cs":   return "csharp";
                case ".xaml": return "xml";
                case ".xml":  return "xml";
                case ".json": return "json";
                case ".js":   return "javascript";
                case ".ts":   return "typescript";
                case ".py":   return "python";
                case ".java": return "java";
                case ".c":    return "c";
                case ".cpp":
                case ".cc":
                case ".cxx":
                case ".hpp":
                case ".h":    return "cpp";
                case ".go":   return "go";
                case ".rs":   return "rust";
                case ".rb":   return "ruby";
                case ".php":  return "php";
                case ".sh":   return "bash";
                case ".bash": return "bash";
                case ".ps1":  return "powershell";
                case ".sql":  return "sql";
                case ".yaml": return "yaml";
                case ".yml":  return "yaml";
                case ".md":   return "markdown";
                case ".html": return "html";
                case ".htm":  return "html";
                case ".css":  return "css";
                case ".csv":  return "csv";
                default:      return string.Empty;
            }
        }

        /// <summary>Decoded once, on first read, so an attachment doesn't decode its image just by existing.</summary>
        public BitmapImage Thumbnail
        {
            get
            {
                // The flag is set before decoding, so a failed decode is cached as null and not
                // retried on every read.
                if (_thumbnailCreated) return _thumbnail;
                _thumbnailCreated = true;
                if (!IsImage || string.IsNullOrEmpty(Base64Data)) return null;

                try
                {
                    var bytes = Convert.FromBase64String(Base64Data);
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes eagerly so the MemoryStream isn't needed afterwards; Freeze
                    // then makes the bitmap usable from threads other than the one that built it.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the height is set, so the width follows the aspect ratio at 56 pixels
                    // tall.
                    image.DecodePixelHeight = 56;
                    image.StreamSource = new MemoryStream(bytes);
                    image.EndInit();
                    image.Freeze();
                    _thumbnail = image;
                }
                catch
                {
                    _thumbnail = null;
                }

                return _thumbnail;
            }
        }
    }
}
