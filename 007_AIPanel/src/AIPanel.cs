using System;
using System.ComponentModel;
using System.Windows;
using Keysight.OpenTap.Wpf;
using OpenTap;
using OpenTap.Ai.Settings;

namespace AIPanel
{
    [Display("AI Assist", "A AI chat assistant panel for working with OpenTAP test plans and automation tasks.", Order: -10000)]
    public class AIPanel : ITapDockPanel, IGettingStartedPanel, IOnSettingsClosed
    {
        public double? DesiredWidth => 800d;
        public double? DesiredHeight => 600d;

        public FrameworkElement CreateElement(ITapDockContext context)
        {
            // Refresh before building the view, so a newly opened panel starts from the current AI
            // settings rather than from the shared state's last contents.
            ChatPanelViewModel.RefreshShared();
            return new ChatPanelView(context);
        }

        // Picks up a Settings dialog the user just closed, whether its changes were kept or reverted.
        public void SettingsClosed(SettingsClosedArgs args)
        {
            // A null args, or a close that neither kept nor reverted anything, means no settings
            // changed, so nothing is refreshed.
            if (args is null || (!args.SettingsChanged && !args.SettingsReverted))
                return;

            // Another group's settings dialog closing can't change what the AI Panel shows.
            // A dialog that reports no group name still refreshes.
            if (!string.IsNullOrEmpty(args.SettingsGroup) &&
                !string.Equals(args.SettingsGroup, AiSettingsGroup, StringComparison.OrdinalIgnoreCase))
                return;

            ChatPanelViewModel.RefreshShared();
        }

        /// <summary>
        /// Taken from the SettingsGroup attribute on ModelProviders, so the filter follows that
        /// group's name. Without the attribute this is null, and every dialog that names a group
        /// then returns early.
        /// </summary>
        static string AiSettingsGroup => TypeData.FromType(typeof(ModelProviders)).GetAttribute<SettingsGroupAttribute>()?.GroupName;
    }

    [Display("AI Panel", "Settings for the AI Panel plugin", Order: 20)]
    [SettingsGroup("AI", false)]
    [Browsable(false)]
    public class AiPanelSettings : ComponentSettings<AiPanelSettings>
    {
        // Default true so an MCP client can still reach the editor by default.
        bool _mcpServerEnabled = true;

        [Display("Editor MCP Server", Description: "Run the editor's own MCP server, which exposes the editor's tools to external AI clients. Turning it off stops the server.", Group: "MCP", Order: -10000)]
        public bool McpServerEnabled
        {
            get => _mcpServerEnabled;
            set
            {
                // Setting the current value again raises neither PropertyChanged nor
                // McpServerEnabledChanged.
                if (_mcpServerEnabled == value)
                    return;
                _mcpServerEnabled = value;
                OnPropertyChanged(nameof(McpServerEnabled));
                // Raised after the field is stored, so handlers read the new value.
                McpServerEnabledChanged?.Invoke();
            }
        }

        public bool DontShowMcpPopup { get; set; }

        // Raised whenever the MCP server toggle changes, whether or not the panel has been created.
        internal static event Action McpServerEnabledChanged;

        // Show the model's reasoning/thinking stream in the panel. Default on.
        [Display("Show Reasoning", Description: "Display the model's reasoning/thinking stream in the panel, rendered dim and collapsible, subordinate to the answer. Only controls display.", Group: "Display", Order: -10000)]
        public bool ShowReasoning { get; set; } = true;
    }
}
