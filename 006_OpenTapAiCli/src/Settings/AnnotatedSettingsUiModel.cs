/*
 * Wraps settings types and settings instances into display records that hold a name, an optional
 * description and search text, all taken from AnnotatedSettingsUiModel.DisplayInfo. Group and
 * item-type records pass only the type, with null for the other two arguments. An item record
 * passes the instance's runtime class name and its index text as well, and a non-null InstanceName
 * result replaces the display name.
 */
using System;
using OpenTap;
using OpenTap.Ai;

namespace OpenTap.Ai.Cli.Settings;

internal sealed class AnnotatedSettingsGroup
{
	public AnnotatedSettingsGroup(ITypeData type)
	{
		Type = type;
		var display = AnnotatedSettingsUiModel.DisplayInfo(type, null, null);
		Name = display.Name;
		Description = display.Description;
		SearchText = display.SearchText;
	}

	public ITypeData Type { get; }
	public string Name { get; }
	public string? Description { get; }
	public string SearchText { get; }
}

internal sealed class AnnotatedSettingsItemType
{
	public AnnotatedSettingsItemType(ITypeData type)
	{
		Type = type;
		var display = AnnotatedSettingsUiModel.DisplayInfo(type, null, null);
		Name = display.Name;
		Description = display.Description;
		SearchText = display.SearchText;
	}

	public ITypeData Type { get; }
	public string Name { get; }
	public string? Description { get; }
	public string SearchText { get; }
}

internal sealed class AnnotatedSettingsItem
{
	public AnnotatedSettingsItem(int index, object instance)
	{
		Index = index;
		Instance = instance;
		var display = AnnotatedSettingsUiModel.DisplayInfo(TypeData.GetTypeData(instance), instance.GetType().Name, index.ToString());
		var customName = AnnotatedSettingsUiModel.InstanceName(instance);
		Name = customName ?? display.Name;
		Description = display.Description;
		// When a custom name replaced the display name, the index and that name are put in front
		// of the search text so either can match; e.g. index 2 named "Probe" gives "2 Probe "
		// followed by the original search text.
		SearchText = string.Equals(Name, display.Name, StringComparison.Ordinal)
			? display.SearchText
			: $"{index} {Name} {display.SearchText}";
	}

	public int Index { get; }
	public object Instance { get; }
	public string Name { get; }
	public string? Description { get; }
	public string SearchText { get; }
	public string DisplayName => $"[{Index}] {Name}";
}
