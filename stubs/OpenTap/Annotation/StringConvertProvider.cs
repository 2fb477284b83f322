// Stands in for the host framework's annotation API: conversion of values to and from strings.
using System.Globalization;

namespace OpenTap;

/// <summary>Strings for strings, primitives, decimals and enums (flags written as "A | B").</summary>
public static class StringConvertProvider
{
    internal static bool CanConvert(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Only strings, primitives, decimals, enums and nullables of these convert in this stub;
        // the real provider also uses IStringConvertProvider plug-ins for other types.
        return type == typeof(string) || type == typeof(decimal) || type.IsPrimitive || type.IsEnum;
    }

    public static bool TryGetString(object? value, out string? str)
    {
        str = value == null || !CanConvert(value.GetType()) ? null
            : value is Enum ? value.ToString()!.Replace(", ", " | ")
            : Convert.ToString(value, CultureInfo.InvariantCulture);
        return str != null;
    }

    public static bool TryFromString(string str, ITypeData type, object? context, out object? value)
    {
        value = null;
        var t = (type as TypeData)?.Type;
        if (t == null || !CanConvert(t)) return false;
        if (Nullable.GetUnderlyingType(t) is { } underlying)
        {
            if (string.IsNullOrWhiteSpace(str)) return true;
            t = underlying;
        }
        if (t == typeof(string))
        {
            value = str;
            return true;
        }
        if (t.IsEnum)
        {
            ulong flags = 0;
            foreach (var part in str.Split('|', ','))
            {
                if (!Enum.TryParse(t, part.Trim(), true, out var flag)) return false;
                flags |= Convert.ToUInt64(flag);
            }
            value = Enum.ToObject(t, flags);
            return true;
        }
        try
        {
            value = Convert.ChangeType(str.Trim(), t, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }
}
