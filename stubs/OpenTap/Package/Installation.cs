// Stands in for the host's package manager: installed packages, package definitions and versions.
using System.IO.Compression;
using System.Xml.Linq;

namespace OpenTap.Package;

/// <summary>An install folder; its packages are recorded as Packages/&lt;name&gt;/package.xml.</summary>
public class Installation
{
    public static Installation Current { get; } = new(PluginManager.GetOpenTapAssemblyDirectory());

    public Installation(string folder) => Folder = Path.GetFullPath(folder);

    public string Folder { get; }

    public List<PackageDef> GetPackages()
    {
        var packages = Path.Combine(Folder, "Packages");
        if (!Directory.Exists(packages)) return [];
        return Directory.GetDirectories(packages).Select(d => Path.Combine(d, "package.xml"))
            .Where(File.Exists).Select(PackageDef.FromXml).ToList();
    }

    public PackageDef? FindPackage(string name) =>
        GetPackages().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public PackageDef? FindPackageContainingType(ITypeData type)
    {
        if (type is not TypeData { Type.Assembly.Location: { Length: > 0 } location }) return null;
        var file = Path.GetRelativePath(Folder, location).Replace('\\', '/');
        return GetPackages().FirstOrDefault(p => p.Files.Contains(file, StringComparer.OrdinalIgnoreCase));
    }
}

/// <summary>A package: name, version, description and the install-relative paths of its files.</summary>
public class PackageDef
{
    public string Name { get; set; } = "";
    public SemanticVersion Version { get; set; } = new(0, 0, 0);
    public string Description { get; set; } = "";
    public List<string> Files { get; set; } = [];
    /// <summary>The .TapPackage file this definition was read from, if any.</summary>
    public string? PackageSource { get; set; }

    /// <summary>
    /// Only name, version, description and file paths are read; the real definition also holds
    /// dependencies, OS, architecture and more.
    /// </summary>
    static PackageDef Parse(XElement root) => new()
    {
        Name = (string?)root.Attribute("Name") ?? "",
        Version = SemanticVersion.Parse((string?)root.Attribute("Version") ?? "0.0.0"),
        Description = (string?)root.Element("Description") ?? "",
        Files = root.Elements("File").Select(f => (string?)f.Attribute("Path") ?? "").ToList(),
    };

    public static PackageDef FromXml(string file) => Parse(XDocument.Load(file).Root!);

    /// <summary>Reads package.xml from a .TapPackage zip; every other entry is a file of the package.</summary>
    public static PackageDef FromPackage(string file)
    {
        using var zip = ZipFile.OpenRead(file);
        var entry = zip.GetEntry("package.xml") ?? throw new InvalidDataException($"'{file}' holds no package.xml.");
        using var stream = entry.Open();
        var package = Parse(XDocument.Load(stream).Root!);
        package.Files = zip.Entries.Where(e => e.FullName != "package.xml" && e.Name.Length > 0).Select(e => e.FullName).ToList();
        package.PackageSource = Path.GetFullPath(file);
        return package;
    }

    public void SaveTo(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        new XElement("Package", new XAttribute("Name", Name), new XAttribute("Version", Version),
            new XElement("Description", Description),
            Files.Select(f => new XElement("File", new XAttribute("Path", f)))).Save(file);
    }
}

/// <summary>major.minor.patch[-prerelease]; a release sorts above its prereleases.</summary>
public record SemanticVersion(int Major, int Minor, int Patch, string? PreRelease = null) : IComparable<SemanticVersion>, IComparable
{
    public static bool TryParse(string? text, out SemanticVersion version)
    {
        version = new(0, 0, 0);
        var parts = (text ?? "").Trim().Split('-', 2);
        var numbers = parts[0].Split('.');
        // Build metadata breaks parsing here: "1.2.3+abc" gives the part "3+abc", which is no
        // integer, so the result is false, where the real parser accepts it.
        if (numbers.Length is < 1 or > 3 || !numbers.All(n => int.TryParse(n, out _))) return false;
        int At(int i) => i < numbers.Length ? int.Parse(numbers[i]) : 0;
        version = new(At(0), At(1), At(2), parts.Length > 1 ? parts[1] : null);
        return true;
    }

    public static SemanticVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a semantic version.");

    public int CompareTo(SemanticVersion? other)
    {
        if (other is null) return 1;
        var c = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (c != 0) return c;
        if (PreRelease == other.PreRelease) return 0;
        // Prerelease tags compare as whole ordinal strings here, so "beta.10" sorts before
        // "beta.9"; the real version compares them part by part.
        return PreRelease is null ? 1 : other.PreRelease is null ? -1 : string.CompareOrdinal(PreRelease, other.PreRelease);
    }

    int IComparable.CompareTo(object? obj) => CompareTo(obj as SemanticVersion);

    public override string ToString() => $"{Major}.{Minor}.{Patch}" + (PreRelease is null ? "" : "-" + PreRelease);
}
