using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using OpenTap.Ai.Models;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Shared annotation reading for tools: [Display(Name, Description, Group)] and which members
/// count as inputs (writable, not hidden via [Browsable(false)] or [XmlIgnore]). Grouped tools
/// are named by their group path joined with underscores (group_name), while
/// flat tools keep the plain [Display(Name)].
/// </summary>
internal static class ToolReflection
{
    public static string GetName(ITool tool) => GetName(TypeData.GetTypeData(tool));
    public static string GetDescription(ITool tool) => GetDescription(TypeData.GetTypeData(tool));

    /// <summary>Tool identity as seen by the model/catalog: the [Display] group path and name, slugified.</summary>
    public static string GetName(ITypeData type) => GetName(type.GetDisplayAttribute(), type.Name);

    internal static string GetName(DisplayAttribute? display, string fallbackName)
    {
        var name = string.IsNullOrEmpty(display?.Name) ? fallbackName : display.Name!;
        // Whitespace becomes underscores and blank groups are dropped, so group "Power Supply"
        // with name "Set Voltage" gives "Power_Supply_Set_Voltage" before ToolName.Normalize.
        return ToolName.Normalize(Regex.Replace(string.Join("_", (display?.Group ?? []).Where(group => !string.IsNullOrWhiteSpace(group)).Append(name)), "\\s", "_"));
    }

    public static string GetDescription(ITypeData type) => type.GetDisplayAttribute().Description ?? string.Empty;

    public static bool IsInput(IMemberData member)
    {
        // Read-only members cannot receive arguments, so they are never inputs.
        if (!member.Writable) return false;
        var browsable = member.GetAttribute<System.ComponentModel.BrowsableAttribute>();
        if (browsable is {Browsable: false}) return false;
        if (member.GetAttribute<XmlIgnoreAttribute>() != null) return false;
        return true;
    }

    public static DisplayAttribute GetInputDisplay(IMemberData member) => member.GetDisplayAttribute();

    /// <summary>Applies the tool's IRawArgumentNormalizer (if any) to a raw JSON arguments string. Best-effort: any failure returns the input unchanged.</summary>
    public static string NormalizeArguments(string toolName, string? rawArgumentsJson)
    {
        // Null or empty input is returned as is.
        if (string.IsNullOrEmpty(rawArgumentsJson))
            return rawArgumentsJson!;
        // Normalizing the incoming name makes it comparable with the names GetName produces.
        toolName = ToolName.Normalize(toolName);
        ITool instance;
        try
        {
            // Every matching lookup scans all plugin types and creates a new instance, so this
            // costs a full search per call.
            var typeData = TypeData.GetDerivedTypes<ITool>()
                .Where(type => type.CanCreateInstance)
                .FirstOrDefault(t => GetName(t) == toolName);
            if (typeData == null) return rawArgumentsJson!;
            instance = (ITool)typeData.CreateInstance();
        }
        catch { return rawArgumentsJson!; }
        if (instance is not IRawArgumentNormalizer normalizer)
            return rawArgumentsJson!;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(rawArgumentsJson!);
            var normalized = normalizer.Normalize(document.RootElement);
            // GetRawText is read before the document is disposed, since the returned element may
            // belong to it.
            return normalized.GetRawText();
        }
        catch
        {
            return rawArgumentsJson!;
        }
    }
}
