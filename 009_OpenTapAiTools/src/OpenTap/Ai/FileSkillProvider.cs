/*
 * Collects skills from SKILL.md files in the project and user .opentap/Skills folders and in each
 * package folder of the installation. GetSkills lists those roots in priority order and walks each
 * one with EnumerateSkillFiles. LoadSkill then turns each file into a SkillInfo, taking the name
 * and description from its frontmatter. When two names match, ignoring case, the first one found
 * is kept, so project skills hide user skills and both hide package skills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTap.Ai.Models;

namespace OpenTap.Ai;

/// <summary>
/// Advertises skills found on disk.
/// </summary>
[Display("File Skills", "Advertises skills found on disk.", Order: 10)]
public class FileSkillProvider : ISkillProvider
{
    /// <summary>
    /// Resolved against both the working directory and the user profile folder.
    /// </summary>
    private const string UserAndProjectSkillsDirectory = ".opentap/Skills";
    private const string InstallationPackagesDirectory = "Packages";
    private const int MaxNameLength = 64;
    private const int MaxDescriptionLength = 1024;

    /// <summary>
    /// Enumerates skill files from the environments supported by OpenTAP. These are:
    /// Installation:  [opentap-path]/Packages/*; [opentap-path]/Packages/*/Skills
    /// Current user:  ~/.opentap/Skills
    /// Project:       ./.opentap/Skills
    /// </summary>
    public IReadOnlyList<SkillInfo> GetSkills(IterationContext iteration)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The installation folder is taken as the folder that holds the assembly defining
        // PluginManager.
        var installation = Path.GetDirectoryName(typeof(PluginManager).Assembly.Location);
        return GetSkills(iteration.Session.WorkingDirectory, home, installation);
    }

    internal static IReadOnlyList<SkillInfo> GetSkills(string workingDirectory, string home, string installation)
    {
        var directories = new[]
            {
                (Path.Combine(workingDirectory, UserAndProjectSkillsDirectory), IsPackage: false),
                (Path.Combine(home, UserAndProjectSkillsDirectory), IsPackage: false)
            }
            .Concat(GetPackageDirectories(installation).Select(path => (path, IsPackage: true)));

        var skills = new Dictionary<string, SkillInfo>(StringComparer.OrdinalIgnoreCase);
        // Distinct drops the repeated root when the working directory is the home folder, and a
        // root that is missing or is a reparse point, such as a symbolic link, is skipped.
        foreach (var (directory, isPackage) in directories.Distinct())
        {
            if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                continue;
            foreach (var file in EnumerateSkillFiles(directory, isPackage))
            {
                var skill = LoadSkill(file, workingDirectory);
                // TryAdd keeps the first skill with a given name, so earlier roots take
                // precedence.
                if (skill != null)
                    skills.TryAdd(skill.Name, skill);
            }
        }

        return [.. skills.Values];
    }

    private static IEnumerable<string> EnumerateSkillFiles(string directory, bool isPackage)
    {
        var options = new EnumerationOptions
        {
            MatchCasing = MatchCasing.CaseInsensitive,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
        };

        // Walks depth-first with an explicit stack; a folder that contains a SKILL.md counts as a
        // skill, and its subfolders are not searched.
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.TryPop(out var current))
        {
            var foundSkill = false;
            foreach (var file in Directory.EnumerateFiles(current, "SKILL.md", options))
            {
                foundSkill = true;
                yield return file;
            }

            if (foundSkill)
                continue;

            // A package root without its own SKILL.md is searched only through its Skills
            // subfolder, which must not be hidden, a system folder or a reparse point; its other
            // subfolders are ignored.
            if (isPackage && current == directory)
            {
                var skillsDirectory = Path.Combine(directory, "Skills");
                if (Directory.Exists(skillsDirectory) &&
                    (File.GetAttributes(skillsDirectory) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                    pending.Push(skillsDirectory);
                continue;
            }

            foreach (var child in Directory.EnumerateDirectories(current, "*", options))
                pending.Push(child);
        }
    }

    private static IEnumerable<string> GetPackageDirectories(string? installation)
    {
        if (string.IsNullOrWhiteSpace(installation))
            return [];

        var packagesDirectory = Path.Combine(installation, InstallationPackagesDirectory);
        if (!Directory.Exists(packagesDirectory) || (File.GetAttributes(packagesDirectory) & FileAttributes.ReparsePoint) != 0)
            return [];

        return Directory.EnumerateDirectories(packagesDirectory, "*", new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
        });
    }

    /// <summary>
    /// Returns null, so the file is skipped, when the file cannot be read or has no non-blank
    /// description.
    /// </summary>
    private static SkillInfo? LoadSkill(string filePath, string workingDirectory)
    {
        string content;
        try
        {
            content = File.ReadAllText(filePath);
        }
        catch
        {
            return null;
        }

        var metadata = ParseFrontmatter(content);
        var directory = Path.GetDirectoryName(filePath)!;
        if (!metadata.TryGetValue("description", out var description) || string.IsNullOrWhiteSpace(description))
            return null;

        var hasName = metadata.TryGetValue("name", out var metadataName);
        // Without a name in the frontmatter, the name of the folder that holds SKILL.md is used.
        var name = hasName && !string.IsNullOrWhiteSpace(metadataName)
            ? metadataName!
            : Path.GetFileName(directory);
        // Names are cut to 64 characters and descriptions to 1024.
        if (name.Length > MaxNameLength)
            name = name[..MaxNameLength];
        if (description.Length > MaxDescriptionLength)
            description = description[..MaxDescriptionLength];

        return new SkillInfo(name, description, Path.GetRelativePath(workingDirectory, filePath));
    }

    private static Dictionary<string, string> ParseFrontmatter(string content)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = new StringReader(content);
        // The frontmatter must start on the very first line, which must be exactly --- with no
        // surrounding spaces.
        if (reader.ReadLine() != "---")
            return metadata;

        while (reader.ReadLine() is { } line)
        {
            var trimmed = line.Trim();
            if (trimmed == "---")
                return metadata;
            // Blank lines, comments, list items and indented lines, such as nested values, are
            // skipped, so only top-level key: value pairs are read.
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal) ||
                trimmed.StartsWith("- ", StringComparison.Ordinal) || char.IsWhiteSpace(line[0]))
                continue;
            // The key ends at the first colon, so "description: Runs: tests" gives the value
            // "Runs: tests"; a line that starts with a colon has no key and is skipped.
            var separator = trimmed.IndexOf(':');
            if (separator <= 0)
                continue;
            var key = trimmed[..separator].Trim();
            var value = trimmed[(separator + 1)..].Trim();
            // A repeated key keeps its last value.
            metadata[key] = Unquote(value);
        }

        // If the end is reached without a closing ---, no metadata is returned, so LoadSkill skips
        // the file for lacking a description.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips one pair of matching quotes; inside single quotes a doubled '' becomes ', so 'it''s'
    /// gives it's, while double-quoted text is returned without any escape processing.
    /// </summary>
    private static string Unquote(string value)
    {
        if (value.Length >= 2 &&
            ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            var inner = value[1..^1];
            return value[0] == '\'' ? inner.Replace("''", "'", StringComparison.Ordinal) : inner;
        }

        return value;
    }
}
