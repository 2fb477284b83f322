/*
 * Turns a ToolCatalog into picker entries for choosing which tools are loaded. Items builds one
 * Row per available tool, listing loaded tools first and then sorting by name without regard to
 * case. Each row gets a renderer whose columns are sized from the widest name, package and status
 * across all rows. Create wraps those entries in a Picker with control-key actions 'l' to load and
 * 'o' to unload.
 */
using OpenTap.Ai.Mcp;
using OpenTap.Ai.Models;
using OpenTap.Ai.Cli.Tui.Components;
using OpenTap.Package;

namespace OpenTap.Ai.Cli.Tui;

/// <summary>Builds the searchable picker for tools that may be handed to the model.</summary>
internal static class ToolPicker
{
    internal static Picker<Row> Create(IEnumerable<PickerItem<Row>> items, string query = "")
    {
        var picker = new Picker<Row>(
            "Tools · L = loaded · A = approved",
            items,
            static item => item.Value.IsLoaded,
            query)
        {
            CountLabel = "tools",
            EmptyText = "No tools match",
        };
        picker.AddAction(PickerAction<Row>.Control('l', "load", "load", true));
        picker.AddAction(PickerAction<Row>.Control('o', "unload", "unload", true));
        return picker;
    }

    internal static IEnumerable<PickerItem<Row>> Items(
        ToolCatalog catalog,
        Func<ITypeData, string?>? packageName = null,
        Func<ResolvedTool, ToolPermissionState?>? permission = null)
    {
        // By default the package is looked up in the current installation. A null result becomes
        // "Unknown package".
        packageName ??= type => Installation.Current.FindPackageContainingType(type)?.Name;
        // Package names are cached by origin type, so the lookup runs once per type rather than
        // once per tool.
        var packages = new Dictionary<ITypeData, string>();
        var loaded = catalog.ActiveTools.Select(tool => tool.Name).ToHashSet(StringComparer.Ordinal);

        var rows = catalog.AvailableTools
            .OrderByDescending(tool => loaded.Contains(tool.Name))
            .ThenBy(tool => tool.Name, StringComparer.OrdinalIgnoreCase)
            .Select(tool =>
            {
                ITypeData origin = tool.OriginType;
                if (!packages.TryGetValue(origin, out string? package))
                    packages[origin] = package = packageName(origin) ?? "Unknown package";
                return new Row(tool.Name, package, Normalize(tool.Definition.Description), loaded.Contains(tool.Name), permission?.Invoke(tool));
            })
            .ToArray();

        // Column widths come from all rows so the columns line up. With no rows, name and package
        // default to width 1 and status to width 0.
        int nameWidth = rows.Length == 0 ? 1 : rows.Max(row => TextMeasure.VisibleWidth(row.Name));
        int packageWidth = rows.Length == 0 ? 1 : rows.Max(row => TextMeasure.VisibleWidth(row.Package));
        int statusWidth = rows.Length == 0 ? 0 : rows.Max(row => TextMeasure.VisibleWidth(Status(row)));
        // The search text includes the words "loaded" and "approved", so a query can match a row's
        // status as well as its name.
        foreach (var row in rows)
            yield return new PickerItem<Row>(row, $"{row.Name} {row.Package} {row.Description} {(row.IsLoaded ? "loaded" : "")} {(row.Permission == ToolPermissionState.Approved ? "approved" : "")}", (value, _, width) => RenderRow(value, width, nameWidth, packageWidth, statusWidth));
    }

    /// <summary>
    /// This overload joins the fields with tabs, dimming the package and description, instead of
    /// fitting them to a width.
    /// </summary>
    internal static string RenderRow(Row row)
        => $"{row.Name}\t\x1b[2m{row.Package}\x1b[0m\t{StyledStatus(row)}\t\x1b[2m{row.Description}\x1b[0m";

    private static string RenderRow(Row row, int width, int desiredNameWidth, int desiredPackageWidth, int desiredStatusWidth)
    {
        int statusWidth = desiredStatusWidth;
        // Six cells are kept for the three two-space gaps. For example, at width 80 with status
        // width 3, available is 74 and fixedContent is 63. The name column is capped at 37. With
        // desired widths of 20 for name and 15 for package, the description gets 74 − 20 − 15 − 3
        // = 36, and the row totals 80.
        int available = Math.Max(4, width - 6);
        int fixedContent = Math.Max(2, available - statusWidth - 8);
        int nameWidth = Math.Min(desiredNameWidth, Math.Max(1, fixedContent * 3 / 5));
        int packageWidth = Math.Min(desiredPackageWidth, Math.Max(1, fixedContent - nameWidth));
        int descriptionWidth = Math.Max(1, available - nameWidth - packageWidth - statusWidth);

        string name = FitWithEllipsis(row.Name, nameWidth);
        string package = $"\x1b[2m{FitWithEllipsis(row.Package, packageWidth)}\x1b[0m";
        string status = StyledStatus(row);
        string description = $"\x1b[2m{FitWithEllipsis(row.Description, descriptionWidth)}\x1b[0m";
        return TextMeasure.FitToWidth($"{name}{new string(' ', 2)}{package}{new string(' ', 2)}{FitWithEllipsis(status, statusWidth)}{new string(' ', 2)}{description}", width);
    }

    /// <summary>
    /// "  A" keeps the A in the same column as in "L A".
    /// </summary>
    private static string Status(Row row)
        => (row.IsLoaded, row.Permission) switch
        {
            (true, ToolPermissionState.Approved) => "L A",
            (true, _) => "L",
            (false, ToolPermissionState.Approved) => "  A",
            _ => "",
        };

    private static string StyledStatus(Row row)
    {
        string status = Status(row);
        // An empty status gets no escape codes, so it adds no invisible characters.
        return status.Length > 0 ? $"\x1b[36;1m{status}\x1b[0m" : "";
    }

    /// <summary>
    /// Pads to exactly the given visible width, or truncates so that one cell is left for the
    /// ellipsis.
    /// </summary>
    private static string FitWithEllipsis(string value, int width)
    {
        if (width <= 0)
            return "";
        if (TextMeasure.VisibleWidth(value) <= width)
            return value + new string(' ', width - TextMeasure.VisibleWidth(value));
        if (width == 1)
            return "…";
        return TextMeasure.TruncateToWidth(value, width - 1, true, true) + "…";
    }

    /// <summary>
    /// Collapses each run of whitespace into one space and drops leading and trailing whitespace,
    /// since a space is written only before a later non-space character.
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var text = new System.Text.StringBuilder(value.Length);
        bool space = false;
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                space = text.Length > 0;
                continue;
            }
            if (space)
                text.Append(' ');
            text.Append(c);
            space = false;
        }
        return text.ToString();
    }

    internal sealed record Row(string Name, string Package, string Description, bool IsLoaded, ToolPermissionState? Permission = null);
}
