using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.Json.Nodes;
using OpenTap.Ai;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Flat-row and JSON projections of an <see cref="AnnotationCollection"/>.
/// </summary>
public static class AnnotatedObjectView
{
    /// <summary>
    /// Flat JSON nodes for each annotated member of <paramref name="target"/>; each
    /// row is already display-ready.
    /// </summary>
    public static JsonArray Describe(object target)
    {
        var result = new JsonArray();

        var annotation = AnnotationCollection.Annotate(target);
        var members = annotation.Get<IMembersAnnotation>()?.Members;
        if (members == null) return result;

        foreach (var member in members)
        {
            var reflectionData = member.Get<IMemberAnnotation>()?.Member;
            // Members without reflection data skip the visibility filter and are always listed.
            if (reflectionData != null && !ShouldShow(reflectionData)) continue;

            var display = member.Get<IDisplayAnnotation>();
            var access = member.Get<IAccessAnnotation>();

            // "?" keeps every row named even when neither display nor reflection data gives a
            // name.
            var name = display?.Name ?? reflectionData?.Name ?? "?";
            var valueText = ReadValue(member);
            var row = new JsonObject
            {
                ["name"] = name,
                ["value"] = valueText,
            };
            
            if (member.Get<IReflectionAnnotation>() is { } reflectionAnnotation)
            {
                // Testing whether the type is a SecureString. While this also has to be done in the Agent toolset, here we do this on our
                // side to avoid sending any more sensitive data at all.
                if (reflectionAnnotation.ReflectionInfo.DescendsTo(typeof(SecureString)))
                    row["value"] = "[redacted]";
            }

            if (reflectionData?.Name != null) row["memberName"] = reflectionData.Name;
            if (member.Get<IMethodAnnotation>() != null) row["invokable"] = true;
            if (!string.IsNullOrEmpty(display?.Description)) row["description"] = display.Description;
            // For example, the group { "A", "B" } is shown as "A \ B".
            if (display?.Group is { Length: > 0 } group)
                row["group"] = string.Join(" \\ ", group);

            // Flags the consuming agent reads to decide whether the user's
            // "tweak parameter X" intent is safe/valid.
            if (reflectionData?.TypeDescriptor != null)
            {
                row["typeName"] = reflectionData.TypeDescriptor.Name;
                row["numeric"] = IsNumeric(reflectionData.TypeDescriptor);
                // Read-only members are never sweepable or parameterizable, whatever their
                // attributes.
                row["sweepable"] = reflectionData.Writable && !reflectionData.HasAttribute<UnsweepableAttribute>();
                row["parameterizable"] = reflectionData.Writable && !reflectionData.HasAttribute<UnparameterizableAttribute>();
            }

            if (access?.IsReadOnly == true) row["readOnly"] = true;
            if (access?.IsVisible == false) row["visible"] = false;

            var enabledWrapper = member.Get<IEnabledValueAnnotation>();
            if (enabledWrapper != null)
            {
                var (isEnabled, value) = ReadEnabledWrapper(member);
                row["enabledType"] = true;
                row["isEnabled"] = isEnabled;
                // This replaces the earlier value, so any value set above for this row is
                // overwritten by the inner value.
                row["value"] = value;
            }

            if (member.Get<IAvailableValuesAnnotationProxy>()?.AvailableValues?
                    .Select(ReadValue).Where(value => value != null).ToList() is { Count: > 0 } available)
            {
                // Null readings are dropped, and the key is omitted when no values remain.
                row["available"] = new JsonArray(available.Select(value => JsonValue.Create(value)).ToArray());
            }

            // Unlike "available", this emits an empty array whenever the proxy exists, so "nothing
            // selected" stays distinct from "not a multi-select".
            if (member.Get<IMultiSelectAnnotationProxy>()?.SelectedValues?
                    .Select(ReadValue).Where(value => value != null).ToList() is var selected and not null)
            {
                row["selected"] = new JsonArray(selected.Select(value => JsonValue.Create(value)).ToArray());
            }

            // The set is materialised so the count check and the array built below read the same
            // errors.
            var errors = CollectErrors(member, enabledWrapper).ToList();
            if (errors.Count > 0)
            {
                row["errors"] = new JsonArray(errors.Select(value => JsonValue.Create(value)).ToArray());
            }
            result.Add(row);
        }
        return result;
    }

    // Description covers two families OpenTAP conventions overlap on:
    // BrowsableAttribute (System.ComponentModel) and XmlIgnoreAttribute
    // (System.Xml.Serialization). Honoured in either form.
    private static bool ShouldShow(IReflectionData data)
    {
        var browsable = data.GetAttribute<System.ComponentModel.BrowsableAttribute>();
        // An explicit Browsable attribute decides alone, so Browsable(true) shows a member even
        // when it also carries XmlIgnore.
        if (browsable != null) return browsable.Browsable;
        if (data.GetAttribute<System.Xml.Serialization.XmlIgnoreAttribute>() != null) return false;
        // Only IMemberData passes; an Output member is shown even when it is not readable.
        return data is IMemberData member
               && (data.HasAttribute<OutputAttribute>() || member.Readable);
    }

    // Null-tolerant read: returns null when no value is available.
    private static string ReadValue(AnnotationCollection member)
    {
        // Annotation for strings, IObjectValueAnnotation for everything.
        return member?.Get<IStringReadOnlyValueAnnotation>()?.Value
               ?? member?.Get<IObjectValueAnnotation>()?.Value?.ToString();
    }

    // (isEnabled, valueText) for members carrying both an inner value and an
    // Enabled flag.
    private static (bool isEnabled, string value) ReadEnabledWrapper(AnnotationCollection member)
    {
        var enabledWrapper = member.Get<IEnabledValueAnnotation>();
        return (
                    (enabledWrapper?.IsEnabled
                        .Get<IObjectValueAnnotation>()?.Value as bool?) ?? false,
                    ReadValue(enabledWrapper?.Value));
    }

    private static HashSet<string> CollectErrors(AnnotationCollection member, IEnabledValueAnnotation? enabledWrapper)
    {
        // Ordinal set, so errors repeated across the member and its wrapper parts appear once and
        // differ only by exact text; enumeration order is not guaranteed.
        var result = new HashSet<string>(StringComparer.Ordinal);
        void Acc(AnnotationCollection target)
        {
            foreach (var annotation in target?.GetAll<IErrorAnnotation>() ?? Enumerable.Empty<IErrorAnnotation>())
            {
                foreach (var error in annotation.Errors ?? Enumerable.Empty<string>())
                {
                    // Null or empty error strings are dropped so they never yield blank rows.
                    if (!string.IsNullOrEmpty(error)) result.Add(error);
                }
            }
        }
        Acc(member);
        if (enabledWrapper != null)
        {
            // Enabled-with-collection members keep editor errors in the wrapper.
            Acc(enabledWrapper.Value);
            // The inner value and the enabled flag are separate collections, so their errors are
            // gathered separately and merged here.
            Acc(enabledWrapper.IsEnabled);
        }
        return result;
    }

    private static bool IsNumeric(ITypeData typeData)
    {
        // Descriptors that are not TypeData fall back to object and so report non-numeric; for
        // example, int? unwraps to int and counts as numeric.
        var t = (typeData as TypeData)?.Type;
        t = Nullable.GetUnderlyingType(t ?? typeof(object)) ?? t;
        return t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort)
               || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong)
               || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
    }
}
