/*
 * Exercises the built-in tools the way the agent calls them. Each test gets a fresh temporary
 * folder as its session directory, which Dispose deletes again. Context wraps a JSON argument
 * string and any already answered permissions in a call context rooted there. Call resolves a tool
 * by reflection, serializes an anonymous argument object to JSON and joins the text blocks of the
 * result. The tests cover shell commands, file editing, approval keys for folders, local package
 * management, and the skills and tools offered to a session.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Tools.Tests;

public class ToolsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("tools").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    ToolCallContext Context(string name, string json, params ToolPermission[] permissions) =>
        new(new IterationContext([], [], new SessionContext(dir), [new PackageManagementSkillProvider()]), "1", name, JsonDocument.Parse(json).RootElement, permissions);

    /// <summary>Resolves the tool as the agent does and runs one call of it.</summary>
    async Task<string> Call(ITool tool, object args)
    {
        var resolved = ReflectionToolProvider.Resolve(tool);
        var result = await resolved.InvokeAsync(Context(resolved.Name, JsonSerializer.Serialize(args)), CancellationToken.None);
        // Result blocks that are not text are dropped.
        return string.Concat(result.OfType<ContentBlock.Text>().Select(text => text.Value));
    }

    [Fact]
    public async Task BashReturnsOutputAndExitCodeAndATimeoutKillsIt()
    {
        Assert.Equal("hi\nExit code: 3", await Call(new BashTool(), new { command = "echo hi; exit 3" }));
        var watch = Stopwatch.StartNew();
        // The command would run for 20 seconds, so the timeout must stop it well within 10.
        Assert.Contains("timed out", await Call(new BashTool(), new { command = "sleep 20; echo late", timeout = 1 }));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task WriteEditAndReadAFile()
    {
        Assert.StartsWith("Successfully wrote", await Call(new WriteFileTool(), new { path = "a/b.txt", content = "one\ntwo\nthree" }));
        Assert.StartsWith("Successfully edited", await Call(new EditFileTool(), new { path = "a/b.txt", edits = new[] { new { oldText = "two", newText = "2" } } }));
        // After the edit the file is "one\n2\nthree". Offset 2 starts at its second line and limit
        // 5 exceeds what is left, giving the last two lines.
        Assert.Equal("2\nthree", await Call(new ReadFileTool(), new { path = "a/b.txt", offset = 2, limit = 5 }));

        var edit = ReflectionToolProvider.Resolve(new EditFileTool());
        // A relative path inside the session folder needs no approval, while an absolute path
        // outside it does.
        Assert.False(edit.RequiresApproval(Context("edit", """{"path":"a/b.txt"}""")));
        Assert.True(edit.RequiresApproval(Context("edit", """{"path":"/etc/hosts"}""")));
    }

    [Fact]
    public void FilePermissionReusesTheNearestAnsweredFolder()
    {
        var sub = Path.Combine(dir, "sub");
        var json = JsonSerializer.Serialize(new { path = Path.Combine(sub, "f.txt") });
        // Returns the approval key the resolved tool would ask for, given the answers already
        // made.
        string Key(string tool, params ToolPermission[] answers) =>
            ReflectionToolProvider.Resolve(tool == "read" ? new ReadFileTool() : new WriteFileTool()).GetApprovalRequest(Context(tool, json, answers)).Key;
        var parentWriteDenied = new ToolPermission { Key = "file_write: " + dir, Permission = ToolPermissionState.Denied };
        var parentWriteAllowed = parentWriteDenied with { Permission = ToolPermissionState.Allowed };
        var subReadAllowed = new ToolPermission { Key = "file_read: " + sub, Permission = ToolPermissionState.Allowed };

        // With no answers, the key names the file's own folder.
        Assert.Equal("file_write: " + sub, Key("write"));
        // The parent folder's write denial is the nearest answer, so its key is reused.
        Assert.Equal(parentWriteDenied.Key, Key("write", parentWriteDenied));
        // The sub folder's read allowance is nearer than the parent's write denial, so its key is
        // returned even for a write.
        Assert.Equal(subReadAllowed.Key, Key("write", parentWriteDenied, subReadAllowed));
        // A write allowance does not imply read; a write denial ends the search for reads.
        Assert.Equal("file_read: " + sub, Key("read", parentWriteAllowed));
        Assert.Equal(parentWriteDenied.Key, Key("read", parentWriteDenied));
    }

    [Fact]
    public async Task PackageToolsListShowInstallAndUninstallALocalPackage()
    {
        // A TapPackage is a zip holding package.xml and payload files. Once installed, this
        // payload is expected to land under Packages in the test binaries folder.
        var repository = Directory.CreateDirectory(Path.Combine(dir, "repo")).FullName;
        var file = Path.Combine(repository, "ToolsTestPackage.TapPackage");
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("package.xml").Open()))
                writer.Write("""<Package Name="ToolsTestPackage" Version="1.2.0"><Description>A test package.</Description></Package>""");
            using (var writer = new StreamWriter(zip.CreateEntry("Packages/ToolsTestPackage/readme.txt").Open()))
                writer.Write("hello");
        }
        var installed = Path.Combine(AppContext.BaseDirectory, "Packages", "ToolsTestPackage");

        Assert.Contains("ToolsTestPackage - 1.2.0", await Call(new PackageListTool(), new { installedOnly = false, repository }));
        Assert.Contains("Description: A test package.", await Call(new PackageShowTool(), new { package = file }));
        Assert.Contains("Installed ToolsTestPackage 1.2.0", await Call(new PackageInstallTool(), new { packages = new[] { "ToolsTestPackage" }, repository }));
        Assert.True(File.Exists(Path.Combine(installed, "readme.txt")));
        // The package management skill, read through its opentap-package address, lists installed
        // packages.
        Assert.Contains("- `ToolsTestPackage` 1.2.0", await Call(new ReadFileTool(), new { path = "opentap-package://management/SKILL.md" }));
        Assert.Contains("Uninstalled ToolsTestPackage", await Call(new PackageUninstallTool(), new { packages = new[] { "ToolsTestPackage" } }));
        Assert.False(Directory.Exists(installed));
        // A second uninstall of the same package reports an error.
        Assert.StartsWith("Error:", await Call(new PackageUninstallTool(), new { packages = new[] { "ToolsTestPackage" } }));
    }

    [Fact]
    public async Task FileSkillsAreListedInTheSystemPromptAndShellToolsFollowThePlatform()
    {
        // A skill is a SKILL.md file under .opentap/Skills in the session folder. The prompt shows
        // the name and description from its front matter, not the folder name.
        var skill = Directory.CreateDirectory(Path.Combine(dir, ".opentap", "Skills", "demo")).FullName;
        File.WriteAllText(Path.Combine(skill, "SKILL.md"), "---\nname: demo-skill\ndescription: Does demo things.\n---\nBody");
        using var session = new AgentSession(new ModelInfo(new SilentProvider(), new ModelDefinition("m")), new SessionContext(dir));
        var iteration = await session.PromptAsync("hi", CancellationToken.None);
        var prompt = iteration.SystemPrompt;
        Assert.Contains("demo-skill", prompt);
        Assert.Contains("Does demo things.", prompt);
        Assert.Contains("opentap-package://management/SKILL.md", prompt);
        // Shell tools are offered on the platforms they name only.
        Assert.Contains(iteration.Tools, tool => tool.Name == "bash");
        Assert.DoesNotContain(iteration.Tools, tool => tool.Name == "powershell");
    }
}
