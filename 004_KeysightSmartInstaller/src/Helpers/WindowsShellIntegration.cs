using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Keysight.SmartInstaller.Helpers;

/// <summary>
///     Creates and removes the shortcuts and file associations of an installation.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsShellIntegration
{
    /// <summary>
    /// Registry paths in a record are relative to this key under HKLM, so records stay valid
    /// whatever the view of the hive.
    /// </summary>
    private const string ClassesKey = @"SOFTWARE\Classes";

    /// <summary>
    ///     The key below HKLM in which each installation records what it created, keyed by installer id.
    /// </summary>
    private const string RecordsKey = @"SOFTWARE\Keysight\SmartInstaller";

    /// <summary>
    /// Name of the value, under each installer's key, that holds the record serialized as JSON.
    /// </summary>
    private const string RecordValue = "ShellIntegration";

    /// <summary>
    /// Shell event meaning a file-type association changed; sent with no items, so the identifiers
    /// are passed as zero.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0x0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>
    ///     Folder a shortcut group is placed in, below the Programs folder of the all-users Start menu.
    /// </summary>
    public static string StartMenuFolder(string group) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
        "Programs",
        SafeFileName(group));

    /// <summary>
    ///     Strips the characters a file or folder name can not contain, so an arbitrary name from an item definition can
    ///     be used as one.
    /// </summary>
    public static string SafeFileName(string name) => string.Concat(name
        .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();

    /// <summary>
    ///     Creates a shortcut ("lnkPath": a *.lnk file) to "target", with "iconPath" (if given) as its icon and
    ///     "description" as the menu entry's comment.
    /// </summary>
    public static void CreateShortcut(string lnkPath, string target, string iconPath, string description)
    {
        // The Start-menu group folder may not exist yet, and saving the link fails without it.
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
        // The shortcut is made through the WScript.Shell COM object; the "true" makes a missing
        // ProgID throw rather than return null.
        var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        try
        {
            dynamic link = shell.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath })!;
            try
            {
                // Setters are late bound through "dynamic", so a misspelt property fails only at
                // run time.
                link.Description = description;
                link.TargetPath = target;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(iconPath))
                {
                    // ",0" selects the first icon in the file, the same form the DefaultIcon value
                    // uses.
                    link.IconLocation = iconPath + ",0";
                }

                link.Save();
            }
            finally
            {
                // Both COM objects are released in reverse order of creation, even when saving
                // throws.
                Marshal.FinalReleaseComObject(link);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    ///     Associates files ending in "extension" with "executable" (run with "args" and the opened file as its last
    ///     argument), creating a ProgId named after the extension. Recorded so removing the item reverts the association.
    /// </summary>
    public static void AddFileAssociation(Record record, string extension, string executable, string args,
        string description, string iconPath)
    {
        // The ProgId is the prefix and the extension as given, e.g. ".abc" gives "TAP.abc", so two
        // items sharing an extension share one ProgId.
        var progId = "TAP" + extension;
        // Example: "C:\App\a.exe", args " -x " gives "\"C:\App\a.exe\" -x \"%1\""; empty args
        // leave a single space before "%1".
        var command = "\"" + executable + "\"" +
                      (string.IsNullOrWhiteSpace(args) ? "" : " " + args.Trim()) +
                      " \"%1\"";
        // The extension's key must point at the ProgId, and it is written first, so its record
        // entry is undone last.
        SetValue(record, extension, "", progId);
        SetValue(record, progId, "", description);
        SetValue(record, progId + @"\DefaultIcon", "",
            string.IsNullOrEmpty(iconPath) ? "\"" + executable + "\",0" : iconPath);
        SetValue(record, progId + @"\shell\open\command", "", command);
    }

    /// <summary>
    /// Records the prior state of a value before overwriting it, so Remove can restore it.
    /// </summary>
    private static void SetValue(Record record, string keyPath, string name, string value)
    {
        using var classes = Registry.LocalMachine.CreateSubKey(ClassesKey, true)!;
        string? oldValue = null;
        // Created keys are recorded before the write below, because afterwards the key would
        // already exist.
        using (var existing = classes.OpenSubKey(keyPath))
        {
            if (existing == null)
            {
                RecordCreatedKeys(record, classes, keyPath);
            }
            else
            {
                oldValue = existing.GetValue(name) as string;
            }
        }

        // The first write to a key and name keeps the true original value; a later write only
        // updates NewValue, which Remove compares against.
        var change = record.Changes.FirstOrDefault(c =>
            string.Equals(c.Key, keyPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (change == null)
        {
            record.Changes.Add(new RegistryChange { Key = keyPath, Name = name, OldValue = oldValue, NewValue = value });
        }
        else
        {
            change.NewValue = value;
        }

        using var key = classes.CreateSubKey(keyPath, true)!;
        key.SetValue(name, value);
    }

    /// <summary>
    ///     Records, in order from the root of the key, the portions of "keyPath" that did not already exist, so removing
    ///     the item deletes only what it created.
    /// </summary>
    private static void RecordCreatedKeys(Record record, RegistryKey classes, string keyPath)
    {
        var parts = keyPath.Split('\\');
        // Every prefix is checked, e.g. "TAP.abc\shell\open\command" checks "TAP.abc",
        // "TAP.abc\shell" and so on, parents before children.
        for (var i = 1; i <= parts.Length; i++)
        {
            var partial = string.Join("\\", parts.Take(i));
            using var existing = classes.OpenSubKey(partial);
            // The Contains check keeps a key created by an earlier call from being recorded twice.
            if (existing == null && !record.CreatedKeys.Contains(partial))
            {
                record.CreatedKeys.Add(partial);
            }
        }
    }

    /// <summary>
    ///     Undoes what the record of an installation says it created: the shortcut files are removed, values written back
    ///     to what they were and keys it created removed. Best effort, the problems a machine raises are passed to
    ///     "logWarning" rather than thrown, so a failure to remove one piece of shell integration does not fail the
    ///     uninstall of the rest.
    /// </summary>
    public static void Remove(Record record, Action<string> logWarning)
    {
        foreach (var shortcut in record.Shortcuts)
        {
            try
            {
                if (File.Exists(shortcut))
                {
                    File.Delete(shortcut);
                }

                var dir = Path.GetDirectoryName(shortcut);
                // The group folder is removed only when empty, so entries placed there by anyone
                // else keep it.
                if (dir != null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir);
                }
            }
            catch (Exception ex)
            {
                logWarning("Could not remove the shortcut '" + shortcut + "': " + ex.Message);
            }
        }

        // Without registry changes there is nothing to restore and no association change to
        // announce.
        if (record.Changes.Count == 0)
        {
            return;
        }

        using (var classes = Registry.LocalMachine.OpenSubKey(ClassesKey, true))
        {
            if (classes != null)
            {
                // Reverse order undoes the latest writes first, mirroring how they were applied.
                foreach (var change in record.Changes.AsEnumerable().Reverse())
                {
                    try
                    {
                        using var key = classes.OpenSubKey(change.Key, true);
                        if (key == null)
                        {
                            continue;
                        }

                        // A value that no longer holds what was written has been changed by
                        // something else and is left alone.
                        if (!Equals(key.GetValue(change.Name) as string, change.NewValue))
                        {
                            logWarning("Skipping '" + change.Key + "' as it has been changed since it was registered.");
                            continue;
                        }

                        // A null OldValue means the value was absent before, so it is deleted
                        // rather than set.
                        if (change.OldValue == null)
                        {
                            key.DeleteValue(change.Name, false);
                        }
                        else
                        {
                            key.SetValue(change.Name, change.OldValue);
                        }
                    }
                    catch (Exception ex)
                    {
                        logWarning("Could not restore '" + change.Key + "': " + ex.Message);
                    }
                }

                // Reversed, children are deleted before their parents; a key is kept if anything
                // else has since put values or subkeys in it.
                foreach (var keyPath in record.CreatedKeys.AsEnumerable().Reverse())
                {
                    try
                    {
                        bool empty;
                        using (var key = classes.OpenSubKey(keyPath))
                        {
                            empty = key != null && key.SubKeyCount == 0 && key.ValueCount == 0;
                        }

                        if (empty)
                        {
                            // DeleteSubKey with "false" does not throw if the key is already gone.
                            classes.DeleteSubKey(keyPath, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        logWarning("Could not remove '" + keyPath + "': " + ex.Message);
                    }
                }
            }
        }

        // Lets Explorer refresh icons and open-with handlers after the associations change.
        NotifyAssociationsChanged();
    }

    /// <summary>
    ///     Saves what the installation with the given id created, in the machine's registry, so its removal does not
    ///     depend on finding the folder it was installed from, which an installer can be moved away from.
    /// </summary>
    public static void Save(string installerId, Record record)
    {
        // Each installer id has its own subkey, so installations do not overwrite each other's
        // records.
        using var key = Registry.LocalMachine.CreateSubKey(RecordsKey + "\\" + installerId, true)!;
        key.SetValue(RecordValue, JsonConvert.SerializeObject(record));
    }

    /// <summary>
    ///     The record saved by the installation with the given id (or null, if there is none).
    /// </summary>
    public static Record? Load(string installerId)
    {
        using var key = Registry.LocalMachine.OpenSubKey(RecordsKey + "\\" + installerId);
        var json = key?.GetValue(RecordValue) as string;
        return json == null ? null : JsonConvert.DeserializeObject<Record>(json);
    }

    /// <summary>
    ///     Removes the record saved by the installation with the given id, and the key holding the records once it is
    ///     empty.
    /// </summary>
    public static void Delete(string installerId)
    {
        // Missing keys are tolerated, so deleting twice or deleting an unsaved id does not throw.
        Registry.LocalMachine.DeleteSubKeyTree(RecordsKey + "\\" + installerId, false);
        using var root = Registry.LocalMachine.OpenSubKey(RecordsKey);
        // The shared records key is removed only when no other installation's record remains.
        if (root is {SubKeyCount: 0, ValueCount: 0})
        {
            Registry.LocalMachine.DeleteSubKey(RecordsKey, false);
        }
    }

    public static void NotifyAssociationsChanged()
    {
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, nint.Zero, nint.Zero);
    }

    /// <summary>
    ///     What an installation created, everything that is needed to undo it: the shortcut files put in place, the values
    ///     written (keyed by path under HKLM\SOFTWARE\Classes and the value's name) and the keys that were created by
    ///     doing so.
    /// </summary>
    public class Record
    {
        public List<string> Shortcuts { get; set; } = new List<string>();

        public List<RegistryChange> Changes { get; set; } = new List<RegistryChange>();

        public List<string> CreatedKeys { get; set; } = new List<string>();
    }

    /// <summary>
    /// One written value: its key path under Classes, its name ("" is the key's default value) and
    /// both values.
    /// </summary>
    public class RegistryChange
    {
        public string Key { get; set; } = "";

        public string Name { get; set; } = "";

        /// <summary>
        ///     The value written before, or null if the value did not exist.
        /// </summary>
        public string? OldValue { get; set; }

        /// <summary>
        /// What was written; Remove compares against it to detect later changes.
        /// </summary>
        public string NewValue { get; set; } = "";
    }
}
