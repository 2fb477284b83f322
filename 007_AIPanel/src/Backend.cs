/*
 * Starts an "Editor" executable next to the OpenTap assembly and marks it with an environment
 * variable, and keeps a catalog of AI model providers. McpCliAction's RunAsync launches that
 * executable, sets the variable to "1" in its environment so IsServerLaunch reads true there, then
 * waits until cancelled. AiProviderCatalog merges stored providers with instances of every
 * creatable ModelProvider type, adds or removes them in ModelProviders settings, and finds sign-in
 * errors in nested exceptions. It also reads and writes a provider's ApiKey by reflection and
 * saves the chosen model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai.Mcp;
using OpenTap.Ai.Models;
using OpenTap.Ai.Providers;
using OpenTap.Ai.Settings;
using OpenTap.Cli;

namespace AIPanel
{
    /// <summary>Serve KS8400 over HTTP MCP.</summary>
    [Display("serve-ks8400", "Serve AI tools over HTTP MCP.", Group: "mcp")]
    public class McpCliAction : ICliAction, IMcpSessionLauncher
    {
        private const string ServerLaunchEnvironmentVariable = "OPENTAP_EDITOR_MCP_SERVER";
        public string Name => "editor";
        /// <summary>
        /// True only when the variable is exactly "1", which RunAsync sets on the process it
        /// starts.
        /// </summary>
        internal static bool IsServerLaunch => Environment.GetEnvironmentVariable(ServerLaunchEnvironmentVariable) == "1";
        /// <summary>
        /// RunAsync ends only when Task.Delay throws on cancellation, and GetResult rethrows that
        /// exception, so the return of 0 is reached only if that changes.
        /// </summary>
        public int Execute(CancellationToken ct)
        {
            RunAsync(ct).GetAwaiter().GetResult();
            return 0;
        }

        /// <summary>
        /// Names already ending in ".dll" or ".exe" are rejected, and that check is case-sensitive.
        /// On Windows "dir/Editor" becomes the full path "dir/Editor.exe", elsewhere the name is
        /// kept. Relative input resolves against the current directory.
        /// </summary>
        public static string AsExecFullPath(string appExecName)
        {
            if (Path.GetExtension(appExecName) == ".dll" || Path.GetExtension(appExecName) == ".exe")
                throw new ArgumentException(nameof(appExecName));

            if (OperatingSystem.IsWindows())
                return Path.GetFullPath(appExecName + ".exe");
            return Path.GetFullPath(appExecName);
        }

        async Task RunAsync(CancellationToken ct)
        {
            // UseShellExecute must be false, because .NET refuses to start a process with custom
            // environment variables through the shell. The process Id is discarded, so the child
            // is neither awaited nor stopped here.
            var _ = Process.Start(new System.Diagnostics.ProcessStartInfo(AsExecFullPath(Path.Combine(System.IO.Path.GetDirectoryName(typeof(OpenTap.TestPlan).Assembly.Location), "Editor"))) {UseShellExecute = false, Environment = {[ServerLaunchEnvironmentVariable] = "1"}}).Id;
            // Polls every 100 ms; cancelling ct makes Task.Delay throw, which is the loop's only
            // way out.
            while (true)
                await Task.Delay(100, ct);
        }

        [CommandLineArgument("working-directory", ShortName = "w", Description = "Working directory used by tools")]
        public string WorkingDirectory { get; set; } = Environment.CurrentDirectory;
    }
    
    public static class AiProviderCatalog
    {
        static readonly OpenTap.TraceSource Log = OpenTap.Log.CreateSource("AI Provider Catalog");
        public static IReadOnlyList<ModelProvider> Discover()
        {
            // Stored providers are the starting list. Nulls and objects whose exact type is
            // CustomModelProvider are left out, while subclasses of it stay.
            var providers = ComponentSettings<ModelProviders>.Current
                .Where(existing => existing is not null && existing.GetType() != typeof(CustomModelProvider))
                .ToList();

            // A type whose construction throws is logged at debug level and skipped, so one
            // failing provider does not stop discovery.
            foreach (var type in TypeData.GetDerivedTypes<ModelProvider>().Where(type => type.CanCreateInstance))
            {
                ModelProvider provider;
                try
                {
                    provider = type.CreateInstance() as ModelProvider;
                }
                catch (Exception error)
                {
                    Log.Debug("Skipping provider '{0}': {1}", type.Name, error.Message);
                    continue;
                }

                if (provider is null || provider.GetType() == typeof(CustomModelProvider))
                    continue;

                // A blank name is filled from the type's Display attribute, if it has one.
                if (string.IsNullOrWhiteSpace(provider.Name))
                    provider.Name = type.GetDisplayAttribute()?.Name;
                // Names compare case-insensitively, so a stored "OpenAI" keeps a new instance
                // named "openai" out. Stored providers win over discovered ones, and among
                // discovered types the first one wins.
                if (string.IsNullOrWhiteSpace(provider.Name) ||
                    providers.Any(existing => string.Equals(existing.Name, provider.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                providers.Add(provider);
            }

            // Stored providers with blank names are dropped only here. The result is a new sorted
            // list, and settings are left unchanged.
            return providers
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Name))
                .OrderBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static Task<IReadOnlyList<ModelProvider>> DiscoverAsync(CancellationToken cancellationToken)
        {
            // Assembly/type scanning and Resource construction can be slow.
            return Task.Run<IReadOnlyList<ModelProvider>>(Discover, cancellationToken);
        }

        /// <summary>
        /// Returns true only when it adds the provider. It does not save; SaveSelection later
        /// persists ModelProviders.
        /// </summary>
        public static bool EnsureRegistered(ModelProvider provider)
        {
            if (provider is null || ComponentSettings<ModelProviders>.Current.Contains(provider))
                return false;

            ComponentSettings<ModelProviders>.Current.Add(provider);
            return true;
        }

        public static void Unregister(ModelProvider provider)
        {
            // Settings are saved only when something was actually removed.
            if (provider is null || !ComponentSettings<ModelProviders>.Current.Remove(provider))
                return;

            ComponentSettings<ModelProviders>.Current.Save();
        }

        /// <summary>
        /// Search order is the exception itself, then each entry of an AggregateException's
        /// InnerExceptions in order, then the InnerException chain. Returns null when nothing
        /// matches or when error is null.
        /// </summary>
        public static T FindException<T>(Exception error) where T : Exception
        {
            if (error is T match)
                return match;
            if (error is AggregateException aggregate)
                return aggregate.InnerExceptions.Select(FindException<T>).FirstOrDefault(found => found is not null);
            return error?.InnerException is null ? null : FindException<T>(error.InnerException);
        }

        public static bool NeedsSignIn(Exception error)
        {
            return FindException<SignInRequiredException>(error) is not null;
        }

        public static System.Reflection.PropertyInfo FindApiKeyProperty(object provider)
        {
            // Matches only a public, non-indexed instance property named exactly "ApiKey" of type
            // string or SecureString that can be read and written and is not marked
            // Browsable(false); otherwise null.
            return provider.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(property =>
                    property.Name == "ApiKey" &&
                    (property.PropertyType == typeof(string) || property.PropertyType == typeof(SecureString)) &&
                    property.CanRead &&
                    property.CanWrite &&
                    property.GetIndexParameters().Length == 0 &&
                    (property.GetCustomAttribute<System.ComponentModel.BrowsableAttribute>()?.Browsable ?? true));
        }

        public static bool HasApiKey(object provider, System.Reflection.PropertyInfo property)
        {
            var value = property.GetValue(provider);
            return value switch
            {
                string text => !string.IsNullOrWhiteSpace(text),
                SecureString secret => secret.Length > 0,
                _ => false,
            };
        }

        public static void SetApiKey(object provider, System.Reflection.PropertyInfo property, string value)
        {
            if (property.PropertyType == typeof(string))
            {
                property.SetValue(provider, value);
                return;
            }

            // Any property type other than string is handled as SecureString.
            using var secret = new SecureString();
            foreach (var character in value) secret.AppendChar(character);
            secret.MakeReadOnly();
            // Make a copy before the SecureString is disposed. Otherwise the provider stores
            // a secret handle that becomes invalid as soon as this method returns.
            property.SetValue(provider, secret.Copy());
        }

        public static void SaveSelection(ModelInfo model)
        {
            // Providers are saved before the model id, so a provider added with EnsureRegistered
            // is persisted together with the selection that refers to it.
            ComponentSettings<AiSettings>.Current.ModelId = AiSettings.ModelKey(model);
            ComponentSettings<ModelProviders>.Current.Save();
            ComponentSettings<AiSettings>.Current.Save();
        }
    }
}
