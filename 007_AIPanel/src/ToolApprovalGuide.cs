namespace AIPanel
{
    using System;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using OpenTap.Ai.Models;

    /// <summary>
    /// Asks for one tool call's permission, in the same place as everything else the agent asks: the
    /// chat column. Closing or escaping the panel counts as "Deny once".
    /// </summary>
    public sealed class ToolApprovalGuide : Guide
    {
        private readonly ResolvedTool _tool;
        private readonly ToolPermissionRequest _permission;
        private readonly ToolCallContext _context;
        private readonly string _lastAnswer;

        private const string AllowOnce = "Allow once";
        private const string AlwaysAllow = "Always allow";
        private const string AllowInSession = "Allow in session";
        private const string DenyOnce = "Deny once";
        private const string DenyAlways = "Always deny";

        public ToolApprovalGuide(ResolvedTool tool, ToolPermissionRequest permission, ToolCallContext context, string lastAnswer = null)
        {
            _tool = tool;
            _permission = permission;
            _context = context;
            _lastAnswer = lastAnswer;
        }

        /// <summary>
        /// The selected row's value once <see cref="RunAsync"/> has finished, or null when nothing was
        /// answered.
        /// </summary>
        public string SelectedAnswer { get; private set; }

        /// <returns>
        /// The approval the user chose. Anything but an allowing answer or "Always deny" means
        /// <see cref="ToolApproval.Deny"/> once.
        /// </returns>
        public async Task<ToolApproval> RunAsync()
        {
            ShowTitle("Permission required");

            // An answer given before is preselected.
            var permission = new AnswerChoice(
                "Allow",
                new[]
                {
                    new AnswerOption(AllowOnce, AllowOnce),
                    new AnswerOption(AllowInSession, AllowInSession),
                    new AnswerOption(AlwaysAllow, AlwaysAllow),
                    new AnswerOption(DenyOnce, DenyOnce, startsGroup: true),
                    new AnswerOption(DenyAlways, DenyAlways),
                });
            // The earlier answer is preselected, so repeating the same choice takes a single
            // confirmation.
            permission.SelectAnswer(_lastAnswer);

            var permissionQuestion = new UserQuestionViewModel(
                $"The AI wants to use the '{_tool.Name}' tool.\n\n{_permission.Description}",
                Array.Empty<string>(),
                header: "Permission required",
                detail: GetApprovalCommand(_context.Input),
                allowsFreeText: false,
                choices: new[] { permission },
                kind: UserPromptKind.Permission);
            var answer = await AskAll(new[] { permissionQuestion });
            SelectedAnswer = answer?.FirstOrDefault();

            // An unrecognised or null answer falls through to a single deny, so closing the panel
            // never grants permission.
            return SelectedAnswer switch
            {
                AllowOnce => ToolApproval.Allow,
                AlwaysAllow => ToolApproval.AlwaysAllow,
                AllowInSession => ToolApproval.AllowSession,
                DenyAlways => ToolApproval.AlwaysDeny,
                _ => ToolApproval.Deny,
            };
        }

        /// <summary>
        /// The command is shown only when the input is a JSON object with a string "command" field;
        /// any other input shape gives null, and no command line is shown.
        /// </summary>
        private static string GetApprovalCommand(JsonElement input) =>
            input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty("command", out var command) &&
            command.ValueKind == JsonValueKind.String
                ? command.GetString()
                : null;
    }
}
