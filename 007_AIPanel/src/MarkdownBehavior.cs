/*
 * Renders Markdown into a WPF RichTextBox through attached properties and customizes copying and
 * link clicks there. The first Markdown change on a box renders at once, stores a per-box debounce
 * timer and registers a copy handler. Later changes only restart that timer, and its tick renders
 * whatever value is current. Copy commands replace inline code elements tagged with an
 * InlineCodeCopyPayload by their payload text. Link clicks open http and https URIs in the shell
 * and resolve anything else as a local path.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using OpenTap;

namespace AIPanel
{
    public static class MarkdownBehavior
    {
        private static readonly OpenTap.TraceSource Log = OpenTap.Log.CreateSource("AI Panel Markdown");
        /// <summary>
        /// A run of changes spaced closer than this produces one render, 60 ms after the last
        /// change.
        /// </summary>
        private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(60);

        /// <summary>
        /// Has an effect only when attached to a RichTextBox; other targets are ignored.
        /// </summary>
        public static readonly DependencyProperty MarkdownProperty = DependencyProperty.RegisterAttached("Markdown", typeof(string), typeof(MarkdownBehavior),
            new PropertyMetadata(null, OnMarkdownChanged));

        /// <summary>
        /// Read when a link is clicked, not at render time, so changing it also affects links
        /// already rendered.
        /// </summary>
        public static readonly DependencyProperty BaseDirectoryProperty = DependencyProperty.RegisterAttached("BaseDirectory", typeof(string), typeof(MarkdownBehavior),
            new PropertyMetadata(null));

        /// <summary>
        /// The timer's presence marks a box as initialized, so the timer and the copy handler are
        /// each set up once per box.
        /// </summary>
        private static readonly DependencyProperty TimerProperty = DependencyProperty.RegisterAttached("Timer", typeof(DispatcherTimer), typeof(MarkdownBehavior),
            new PropertyMetadata(null));

        public static string GetMarkdown(DependencyObject obj) => (string)obj.GetValue(MarkdownProperty);
        public static void SetMarkdown(DependencyObject obj, string value) => obj.SetValue(MarkdownProperty, value);

        public static string GetBaseDirectory(DependencyObject obj) => (string)obj.GetValue(BaseDirectoryProperty);
        public static void SetBaseDirectory(DependencyObject obj, string value) => obj.SetValue(BaseDirectoryProperty, value);

        private static void OnMarkdownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RichTextBox rtb)
                return;

            var timer = (DispatcherTimer)rtb.GetValue(TimerProperty);
            if (timer == null)
            {
                // First invocation - initialize debounce timer.
                timer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = DebounceInterval,
                };
                // The tick reads the current property value, not a captured one, so the latest
                // Markdown wins.
                timer.Tick += (_, _) =>
                {
                    // Stopping makes the timer fire once per burst instead of repeating.
                    timer.Stop();
                    Render(rtb, GetMarkdown(rtb));
                };
                rtb.SetValue(TimerProperty, timer);
                CommandManager.AddPreviewExecutedHandler(rtb, OnPreviewExecuted);
                // The first value renders immediately, without waiting for the debounce interval.
                Render(rtb, (string)e.NewValue);
                return;
            }

            // Restarting pushes the render back, so changes at 0, 30 and 50 ms give one render at
            // about 110 ms.
            timer.Stop();
            timer.Start();
        }

        private static void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command != ApplicationCommands.Copy || sender is not RichTextBox rtb)
                return;

            try
            {
                // Returning here leaves the event unhandled, so WPF's default copy runs.
                if (!TryBuildClipboardText(rtb.Selection, out var text))
                    return;

                Clipboard.SetText(text);
                // Marking the event handled suppresses the default copy, so the clipboard keeps
                // the text built here.
                e.Handled = true;
            }
            catch
            {
                // Leave WPF's default copy behavior in place if the custom copy fails.
            }
        }

        /// <summary>
        /// Walks context positions from the selection's start to its end. Plain text between
        /// elements is appended as ranges, and each Border tagged with a payload contributes its
        /// payload text. Returns false when no such Border lies in the selection.
        /// </summary>
        private static bool TryBuildClipboardText(TextRange selection, out string text)
        {
            text = null;
            if (selection == null || selection.IsEmpty)
                return false;

            var builder = new System.Text.StringBuilder();
            var run = selection.Start;
            // Start of the plain-text segment that has not yet been appended.
            var textStart = run;
            var foundInlineCode = false;

            while (run != null && run.CompareTo(selection.End) < 0)
            {
                if (run.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.EmbeddedElement
                    && run.GetAdjacentElement(LogicalDirection.Forward) is Border border
                    && border.Tag is InlineCodeCopyPayload payload)
                {
                    builder.Append(new TextRange(textStart, run).Text);
                    builder.Append(payload.Text);
                    foundInlineCode = true;
                    // Steps past the embedded element so the next segment begins after it.
                    run = run.GetNextContextPosition(LogicalDirection.Forward);
                    textStart = run;
                    continue;
                }

                run = run.GetNextContextPosition(LogicalDirection.Forward);
            }

            if (!foundInlineCode)
                return false;

            // Adds text after the last inline code, so a selection "Use `x` now" yields "Use " +
            // "x" + " now".
            if (textStart != null && textStart.CompareTo(selection.End) < 0)
                builder.Append(new TextRange(textStart, selection.End).Text);

            text = builder.ToString();
            return true;
        }

        private static void Render(RichTextBox rtb, string markdown)
        {
            try
            {
                // The builder receives a navigation callback, and any exception it throws falls
                // through to the raw-text fallback.
                var doc = MarkdownFlowDocumentBuilder.Build(markdown, (_, args) =>
                {
                    OnRequestNavigate(args, GetBaseDirectory(rtb));
                });
                ApplyInheritedForeground(rtb, doc);
                rtb.Document = doc;
            }
            catch (Exception ex)
            {
                // Logs the message as an error and the full exception only at debug level.
                Log.Error("Markdown rendering failed: {0}", ex.Message);
                Log.Debug(ex);
                // Fallback: show raw text as a single paragraph.
                var fallback = new FlowDocument(new Paragraph(new Run(markdown ?? string.Empty)))
                {
                    PagePadding = new Thickness(0),
                };
                ApplyInheritedForeground(rtb, fallback);
                rtb.Document = fallback;
            }
        }

        private static void ApplyInheritedForeground(RichTextBox rtb, FlowDocument doc)
        {
            // Binding to the box keeps the document's text color following the box's Foreground,
            // including later changes.
            var foregroundBinding = new Binding(nameof(TextElement.Foreground))
            {
                Source = rtb,
            };
            BindingOperations.SetBinding(doc, TextElement.ForegroundProperty, foregroundBinding);
        }

        private static void OnRequestNavigate(RequestNavigateEventArgs e, string baseDirectory)
        {
            // Set first so that ignored, empty or failing links are never navigated by the default
            // handler either.
            e.Handled = true;

            var raw = e.Uri?.ToString();
            if (string.IsNullOrWhiteSpace(raw))
                return;

            try
            {
                if (e.Uri.IsAbsoluteUri && !e.Uri.IsFile)
                {
                    // Only http and https are launched; other schemes, such as mailto, are logged
                    // and dropped.
                    if (e.Uri.Scheme != Uri.UriSchemeHttp && e.Uri.Scheme != Uri.UriSchemeHttps)
                    {
                        Log.Debug("Ignoring link with unsupported scheme '{0}'.", e.Uri.Scheme);
                        return;
                    }

                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    return;
                }

                // Relative links are unescaped, so "docs/My%20File.md" becomes "docs/My File.md".
                var localPath = e.Uri.IsAbsoluteUri ? e.Uri.LocalPath : Uri.UnescapeDataString(raw);
                if (localPath.StartsWith("~/", StringComparison.Ordinal))
                {
                    // Expands a "~/" prefix: "~/notes.txt" resolves under the user profile folder.
                    localPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        localPath[2..]);
                }
                else if (!Path.IsPathRooted(localPath))
                {
                    // With base "C:\proj", "a/b.md" becomes "C:\proj\a\b.md"; without a base, the
                    // working directory is used.
                    localPath = Path.GetFullPath(localPath, string.IsNullOrWhiteSpace(baseDirectory)
                        ? Environment.CurrentDirectory
                        : baseDirectory);
                }

                // The shell opens the path with its associated application.
                Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
            }
            catch
            {
                // Ignore invalid or unsupported links.
            }
        }
    }
}
