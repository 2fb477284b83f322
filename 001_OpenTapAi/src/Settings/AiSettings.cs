using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using OpenTap.Ai.Models;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Settings
{
    /// <summary>
    /// Settings that control the OpenTAP AI coding assistant and its agent loop.
    /// </summary>
    [Display("Settings", "Configuration for the AI coding agent", Order: 0)]
    [SettingsGroup("AI")]
    public class AiSettings : ComponentSettings<AiSettings>
    {
        /// <summary>
        /// Rebuilt from the current providers on every read. Each entry is a prefixed key, so one
        /// model id served by two providers still appears as two distinct choices.
        /// </summary>
        [Browsable(false)]
        public List<string> SuggestedModelInfos => ComponentSettings<ModelProviders>.Current
            .SelectMany(provider => 
                provider.AvailableModels.Select(model =>  
                    new ModelInfo(provider, model))).Select(ModelKey).ToList();

        [AvailableValues(nameof(SuggestedModelInfos))]
        [Display("Default Model", "Provider and model identifier, e.g. Anthropic/claude-sonnet-5")]
        public string ModelId { get; set; }
        /// <summary>
        /// Resolved again on every read. This is null when ModelId is blank or matches no
        /// configured model.
        /// </summary>
        public ModelInfo Model => ResolveModel(ModelId);

        /// <summary>The permissions recorded through the approval prompt.</summary>
        internal IEnumerable<ToolPermission> GetToolPermissions() =>
            ToolPermissions.Select(entry => new ToolPermission { Key = entry.Key, Permission = entry.Permission });

        /// <summary>
        /// Records a choice made at the approval prompt and persists the list.
        /// </summary>
        internal void RememberToolPermission(string key, ToolPermissionState permission)
        {
            // Both the new key and the stored keys are normalized, so spellings that normalize
            // alike update one entry instead of adding a second.
            key = ToolName.NormalizePermissionKey(key);
            // The list can be set to null through its public setter, so it is recreated before
            // use.
            var entries = ToolPermissions ??= new List<ToolPermissionSetting>();
            var existing = entries.FirstOrDefault(entry =>
                string.Equals(ToolName.NormalizePermissionKey(entry.Key), key, StringComparison.Ordinal));
            // A second entry for the same key would only ever be shadowed by the first, so replace
            // in place and put new answers first.
            if (existing != null)
                existing.Permission = permission;
            else
                entries.Insert(0, new ToolPermissionSetting(key, permission));
            // Persists the whole settings object, not just this entry.
            Save();
        }

        [Display("System Prompt"), Layout(LayoutMode.Normal, 5, 7)]
        public string SystemPrompt { get; set; } = "";

        [Display("Always Allow Tool Permission Level", "Highest tool permission level allowed without prompting. Lower levels are also allowed. read/write/edit tools are always allowed in the current working directory.")]
        public ToolPermissionLevel AlwaysAllowToolPermissionLevel { get; set; } = ToolPermissionLevel.Read;

        [Display("Permissions", "Standing answers to tool approval requests.", Group: "Tools", Order: 30)]
        public List<ToolPermissionSetting> ToolPermissions { get; set; } = new List<ToolPermissionSetting>();

        [Display("Auto Compaction Threshold", "Reported response input + output usage that triggers native compaction after the response and its tools complete (1–100%). Output headroom may trigger compaction earlier. Original history is preserved.", Group: "Context")]
        [Unit("%")]
        public Enabled<int> AutoCompactionThresholdPercent { get; set; } = new()
        {
            IsEnabled = false, Value = 80
        };

        public AiSettings()
        {
            // The range is checked only while enabled, so a disabled setting may hold any value
            // without failing validation.
            Rules.Add(() => AutoCompactionThresholdPercent is not { IsEnabled: true, Value: < 1 or > 100 }, 
                "Auto compaction threshold must be between 1 and 100 percent.", nameof(AutoCompactionThresholdPercent));
        }

        /// <summary>The active automatic compaction threshold, or <c>null</c> when automatic compaction is disabled.</summary>
        internal int? EffectiveAutoCompactionThresholdPercent =>
            AutoCompactionThresholdPercent is { IsEnabled: true, Value: >= 1 and <= 100 } setting
                ? setting.Value
                : null;

        public string DefaultSystemPrompt => SystemPrompt;

        /// <summary>
        /// A model id is not unique: several providers can serve the same model. The prefixed form
        /// removes the ambiguity, while <see cref="ResolveModel(string)"/> still accepts the bare id.
        /// </summary>
        public static string ModelKey(ModelInfo model) => model.Provider.Name + "/" + model.Id;

        /// <summary>A known model by <see cref="ModelKey"/> or bare id; the first match wins.</summary>
        public ModelInfo ResolveModel(string modelKey) => ResolveModel(
            from provider in ComponentSettings<ModelProviders>.Current
            from model in provider.AvailableModels
            select new ModelInfo(provider, model), modelKey);

        /// <summary>
        /// Returns null for a null or whitespace key. The models are materialized once because they
        /// are scanned twice, first for the full key and then for the bare id.
        /// </summary>
        internal static ModelInfo ResolveModel(IEnumerable<ModelInfo> models, string modelKey)
        {
            if (string.IsNullOrWhiteSpace(modelKey))
                return null;
            var available = models.ToArray();
            // A full key contains the bare id: "OpenAI/gpt-5.5" contains "gpt-5.5". Exact-only rounds
            // take precedence before the id-level fallback so 'OpenAI/gpt-5.5' cannot resolve to the
            // model with id "gpt-5.5" from another provider.
            return available.FirstOrDefault(model =>
                   string.Equals(ModelKey(model), modelKey, StringComparison.OrdinalIgnoreCase))
                ?? available.FirstOrDefault(model =>
                    string.Equals(model.Id, modelKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike ResolveModel, this matches provider name and model id exactly and
        /// case-sensitively. It returns null if either one is not configured.
        /// </summary>
        public ModelInfo GetModelInfo(string stateProvider, string stateModel)
        {
            var provider = ComponentSettings<ModelProviders>.Current.FirstOrDefault(provider => provider.Name == stateProvider);
            var model = provider?.AvailableModels.FirstOrDefault(model => model.Id == stateModel);
            return provider is null || model is null ? null : new ModelInfo(provider, model);
        }
    }

    /// <summary>
    /// Resolve matches names case-insensitively and throws on an unknown name instead of returning
    /// null.
    /// </summary>
    [Display("AI Providers", "Configured AI model providers.", Order: 10)]
    [SettingsGroup("AI")]
    public class ModelProviders : ComponentSettingsList<ModelProviders, ModelProvider>
    {
        /// <summary>The configured provider named <paramref name="name"/>.</summary>
        public ModelProvider Resolve(string name) =>
            this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Unknown provider: '{name}'.");
    }

    /// <summary>A standing answer for one approval request: what the assistant asked to do,
    /// and what to do about it.</summary>
    public class ToolPermissionSetting
    {
        [Display("Key", "The permission key this applies to, spelled in full.", Order: 1)]
        public string Key { get; set; } = "";

        [Display("Permission", "What to do with a matching call.", Order: 2)]
        public ToolPermissionState Permission { get; set; }

        /// <summary>
        /// Keeps the type constructible without arguments, alongside the convenience constructor.
        /// </summary>
        public ToolPermissionSetting() { }
        public ToolPermissionSetting(string key, ToolPermissionState permission)
        {
            Key = key;
            Permission = permission;
        }

        public override string ToString() => $"'{Key}': {Permission}";
    }

}
