/*
 * Reads an installed package's name and version from its package.xml. It returns null when the
 * file is missing, and an empty string for any attribute that is absent.
 */
using System.Xml.Linq;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// An installed package's record (Packages/&lt;name&gt;/package.xml).
/// </summary>
public class Package
{
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";

    public static Package? FromXml(string file)
    {
        if (!File.Exists(file)) return null;
        var root = XDocument.Load(file).Root!;
        return new Package { Name = (string?)root.Attribute("Name") ?? "", Version = (string?)root.Attribute("Version") ?? "" };
    }
}
