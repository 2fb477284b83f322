/*
 * Adds a stdio or HTTP MCP server from three answers asked in order: a name, then a command or
 * URL, then arguments or an authorization value. Cancelling any question returns null before
 * anything is saved. The server is then added to the McpServers settings and saved. Next it is
 * opened and closed on a thread-pool thread, and whether that worked is reported in the returned
 * summary.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai.Mcp;

namespace AIPanel
{
    /// <summary>
    /// Walks the user through adding an MCP server: it asks for the server's name, its command or URL and
    /// its arguments or authorization, adds the server to <see cref="McpServers"/>, saves the settings and
    /// checks whether the server can be reached.
    /// </summary>
    public sealed class McpServerGuide : Guide
    {
        /// <summary>
        /// Receives the warning and exception details when a new server cannot be opened.
        /// </summary>
        private static readonly TraceSource Log = OpenTap.Log.CreateSource("AI Panel Setup");

        /// <summary>
        /// RunAsync compares the kind case-insensitively against StdioKind only, so any other
        /// value, null included, yields an HTTP server.
        /// </summary>
        public const string HttpKind = "http";
        public const string StdioKind = "stdio";

        // "Leave empty" is a choice of its own so an empty answer can never slip through by accident.
        private static readonly object SkipMarker = new object();
        /// <summary>
        /// SkipMarker is private, so OptionalField can tell the skip button apart by reference from
        /// any typed text.
        /// </summary>
        private static readonly Choice Skip = Option("Leave empty", SkipMarker);

        /// <summary>
        /// Runs the guide for the given kind of server. Returns a summary of the outcome, or null when the
        /// user cancelled.
        /// </summary>
        public async Task<string> RunAsync(string kind)
        {
            bool stdio = string.Equals(kind, StdioKind, StringComparison.OrdinalIgnoreCase);
            ShowTitle(stdio ? "Add stdio MCP server" : "Add HTTP MCP server");

            string name = await Field("Name for this server. It labels the server's tools in the transcript.");
            if (name == null)
                return null;

            // A taken name is asked for again before the next question, rather than failing when
            // the server is added.
            name = await EnsureUniqueName(name);
            if (name == null)
                return null;

            string target = await Field(
                stdio ? "Executable to run. It is started as a subprocess and spoken to over stdin/stdout." : "URL of the server's MCP endpoint.",
                stdio ? "npx" : "https://example.com/mcp");
            if (target == null)
                return null;

            string setting = await OptionalField(
                stdio ? "Arguments for the command, separated by spaces." : "Value for the Authorization header.",
                stdio ? "-y @modelcontextprotocol/server-everything" : "Bearer <token>");
            // An empty string from Skip is a valid setting; only null means cancelled.
            if (setting == null)
                return null;

            McpServer server;
            if (stdio)
                server = new StdioMcpServer { Name = name, Command = target, Arguments = setting };
            else
                server = new HttpMcpServer { Name = name, Url = target, Authorization = setting };

            // The server is saved before it is checked, so an unreachable server is still kept and
            // the summary still says it was added.
            ComponentSettings<McpServers>.Current.Add(server);
            ComponentSettings<McpServers>.Current.Save();

            string status = await Verify(server);
            return "MCP server '" + name + "' added. " + status;
        }

        /// <summary>
        /// The Cancel instance is not a string and becomes null; since SelectCore turns blank
        /// answers into Cancel, this never returns an empty string.
        /// </summary>
        private async Task<string> Field(string question, string example = null)
        {
            return await AskValue(question, example == null ? null : "e.g. " + example) as string;
        }

        private async Task<string> OptionalField(string question, string example)
        {
            object answer = await AskValue(question + " Leave it empty if it is not needed.", example == null ? null : "e.g. " + example, Skip);
            if (answer == SkipMarker)
                return string.Empty;
            return answer as string;
        }

        private async Task<string> EnsureUniqueName(string name)
        {
            // Each new answer is checked again; comparison ignores case, so "Docs" is taken when
            // "docs" exists.
            while (IsTaken(name))
            {
                name = await Field("An MCP server named '" + name + "' already exists. Choose a different name.");
                if (name == null)
                    return null;
            }
            return name;
        }

        private static bool IsTaken(string name)
        {
            // Null entries in the settings list never match.
            return ComponentSettings<McpServers>.Current.Any(existing => string.Equals(existing?.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static Task<string> Verify(McpServer server)
        {
            // Opening can block, so it runs off the calling thread.
            return Task.Run(() =>
            {
                try
                {
                    server.Open();
                    return "It is reachable, and its tools are offered to the agent from the next message.";
                }
                catch (Exception ex)
                {
                    Log.Warning("MCP server '{0}' could not be reached: {1}", server.Name, ex.Message);
                    Log.Debug(ex);
                    return "It could not be reached yet: " + ex.Message;
                }
                finally
                {
                    // Close runs even after a successful Open, and its errors are swallowed so
                    // they cannot replace the status string.
                    try
                    {
                        server.Close();
                    }
                    catch
                    {
                    }
                }
            });
        }
    }
}
