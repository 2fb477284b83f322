using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace AIPanel
{
    /// <summary>
    /// A message's record of an attachment that went with it. A text attachment is only its name;
    /// an image is its name plus a path to a preview file (see
    /// <see cref="AIPanel.Attachment.CreateTranscriptRecord"/>), so the image can be shown again
    /// once the live <see cref="AIPanel.Attachment"/> is gone.
    /// </summary>
    public sealed class MessageAttachment
    {
        BitmapImage _preview;
        bool _previewCreated;

        public MessageAttachment(string fileName, bool isImage, string previewPath)
        {
            FileName = fileName ?? string.Empty;
            IsImage = isImage;
            PreviewPath = previewPath ?? string.Empty;
        }

        public string FileName { get; }

        /// <summary>True for an image attachment.</summary>
        public bool IsImage { get; }

        /// <summary>Full path of this attachment's preview file. Empty for a text attachment, and for an image whose preview failed to save.</summary>
        public string PreviewPath { get; }

        /// <summary>True when an image attachment's preview file exists — the bubble renders it instead of a filename pill.</summary>
        public bool HasPreview => IsImage && PreviewPath.Length > 0 && File.Exists(PreviewPath);

        /// <summary>An image attachment whose preview is missing falls back to a filename pill, like a text attachment.</summary>
        public bool IsNameOnly => !HasPreview;

        /// <summary>Decoded once, on first read, and only when there's a preview to show.</summary>
        public BitmapImage Preview
        {
            get
            {
                // Like the Attachment thumbnail, a missing or undecodable preview is cached as
                // null after the first try.
                if (_previewCreated) return _preview;
                _previewCreated = true;
                if (!HasPreview) return null;

                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the file fully at EndInit, so the preview file isn't held open
                    // once the image is built.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 480;
                    image.UriSource = new Uri(PreviewPath);
                    image.EndInit();
                    image.Freeze();
                    _preview = image;
                }
                catch
                {
                    _preview = null;
                }

                return _preview;
            }
        }
    }
}
