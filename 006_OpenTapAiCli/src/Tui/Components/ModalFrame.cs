namespace OpenTap.Ai.Cli.Tui.Components;

/// <summary>Shared geometry, framing and selection-window helpers for fixed-height modals.</summary>
internal static class ModalFrame
{
    /// <summary>Rounded top border. <paramref name="width"/> is the total horizontal size; <paramref name="title"/> is optional.</summary>
    public static string TopBorder(int width, string title)
    {
        var titleText = string.IsNullOrWhiteSpace(title) ? "" : " " + title + " ";
        // Two columns for the corners plus the title width; for width 20 and title "Log" (" Log "
        // is 5 wide) 13 dashes follow.
        var used = 1 + TextMeasure.VisibleWidth(titleText) + 1;
        return "\u001B[2m" + "╭" + titleText +
               new string('─', Math.Max(0, width - used)) + "╮" + "\u001B[0m";
    }

    /// <summary>Rounded bottom border.</summary>
    public static string BottomBorder(int width)
        => "\u001B[2m" + "╰" + new string('─', Math.Max(0, width - 2)) + "╯" + "\u001B[0m";

    /// <summary>Wraps interior content with one column of padding on each side and vertical frame edges.</summary>
    public static string Frame(int width, string content, int inner)
    {
        // Content is fitted to the inner width and then padded, so every framed line is inner + 4
        // columns wide.
        var fitted = TextMeasure.FitToWidth(content, inner);
        var padding = Math.Max(0, inner - TextMeasure.VisibleWidth(fitted));
        return "\u001B[2m" + "│" + "\u001B[0m" + " " + fitted +
               new string(' ', padding) + " " + "\u001B[2m" + "│" + "\u001B[0m";
    }

    /// <summary>Inserts the hardware-cursor marker at <paramref name="index"/>, or appends it on a trailing space.</summary>
    public static string InsertCursor(string text, int index)
    {
        // A negative index means no cursor is shown.
        if (index < 0)
            return text;
        if (index >= text.Length)
            return text + "\u001B_otai:c\u0007" + " ";
        return text[..index] + "\u001B_otai:c\u0007" + text[index..];
    }

    /// <summary>Visible row count for a modal exposing at least <paramref name="minimumVisibleRows"/>, bounded by the terminal.</summary>
    public static int VisibleRows(int terminalRows, int minimumVisibleRows = 12)
    {
        // For 60 rows: preferred max(12, 20) = 20, available 53, so 20 rows; for 10 rows: max(12,
        // 3) = 12 capped by 3, so 3.
        var preferred = Math.Max(minimumVisibleRows, terminalRows / 3);
        var available = Math.Max(1, terminalRows - 7);
        return Math.Max(1, Math.Min(preferred, available));
    }

    /// <summary>Clamps the selection and keeps it inside the visible window by adjusting <paramref name="scroll"/>.</summary>
    public static void EnsureSelectionVisible(int itemCount, int visibleRows, ref int selected, ref int scroll)
    {
        // Order matters: clamp the selection first, then scroll to show it, then clamp scroll to
        // the list end.
        if (selected < 0)
            selected = 0;
        if (selected >= itemCount)
            selected = Math.Max(0, itemCount - 1);
        if (selected < scroll)
            scroll = selected;
        if (selected >= scroll + visibleRows)
            scroll = selected - visibleRows + 1;
        // Scroll never leaves empty rows below the last item; with 5 items and 12 visible rows it
        // stays 0.
        if (scroll > Math.Max(0, itemCount - visibleRows))
            scroll = Math.Max(0, itemCount - visibleRows);
        if (scroll < 0)
            scroll = 0;
    }
}
