/*
 * Implements the interactive `tap ai` command. It refuses to run when console input or output is
 * redirected. When no model providers are configured, it probes the gateway and may add a Keysight
 * provider, saving that provider's first model as the default. It then builds a Repl for a
 * resumed, restart-checkpoint or fresh session and runs it. Ctrl+C during setup cancels only a
 * linked setup token, and the handler is removed before the Repl runs. Problems found while
 * building the Repl arrive as InvalidOperationException, which Execute prints before returning 1.
 */
using System.ComponentModel;
using System.Net.Http;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Ai.Mcp;
using OpenTap.Ai.Models;
using OpenTap.Ai.Providers.Keysight;
using OpenTap.Ai.Settings;
using OpenTap.Ai.Sessions;
using OpenTap.Cli;

namespace OpenTap.Ai.Cli;

[Display("ai", "Start an AI coding agent session")]
public class AiCliAction : ICliAction
{
    /// <summary>
    /// The 3-second timeout keeps the reachability probe from stalling startup. A timeout surfaces
    /// as OperationCanceledException without the caller's token being canceled, and
    /// OfferKeysightConnectionAsync treats that as an unreachable gateway.
    /// </summary>
    static readonly HttpClient GatewayHttp = new() { Timeout = TimeSpan.FromSeconds(3) };
    [CommandLineArgument("model", ShortName = "m", Description = "Model to use")]
    public string? Model { get; set; }

    [CommandLineArgument("provider", ShortName = "p", Description = "Provider to use")]
    public string? Provider { get; set; }

    [CommandLineArgument("resume", Description = "Resume a specific session by id")]
    public string? Resume { get; set; }

    [CommandLineArgument("new-session", ShortName = "n", Description = "Start a fresh session, ignoring any resumable one")]
    public bool NewSession { get; set; }

    [CommandLineArgument("restart-checkpoint", Visible = false, Description = "Continue a tool-requested restart checkpoint (internal)")]
    public string? RestartCheckpoint { get; set; }

    [CommandLineArgument("manual-restart", Visible = false, Description = "Echo a user-requested restart after resuming (internal)")]
    public bool ManualRestart { get; set; }

    public int Execute(CancellationToken ct)
    {
        // The setup prompt reads raw keys through Console.ReadKey and KeyAvailable, which need a
        // real console.
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            TerminalMarkup.WriteLine("[red]tap ai requires an interactive terminal;[/] input and output cannot be redirected.");
            return 1;
        }

        using var setupCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Setting args.Cancel keeps the process alive. Canceling the setup token makes the setup
        // throw OperationCanceledException, which Execute turns into exit code 1.
        ConsoleCancelEventHandler cancelHandler = (_, args) =>
        {
            args.Cancel = true;
            setupCancellation.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;
        try
        {
            // Execute is synchronous, so this blocks. GetAwaiter().GetResult() rethrows the
            // original exception rather than an AggregateException, so the catch clauses below
            // match it.
            var keysightProvider = OfferKeysightConnectionAsync(
                ComponentSettings<ModelProviders>.Current,
                GatewayHttp,
                token =>
                {
                    TerminalMarkup.WriteLine("Sign in with your Keysight account to use internal AI models? [dim](y/N)[/]");
                    return ReadSetupAnswerAsync(token);
                },
                (provider, token) => provider.ConnectAsync(notice => TerminalMarkup.WriteLine(TerminalMarkup.Escape(notice.ToString())), token),
                setupCancellation.Token).GetAwaiter().GetResult();
            // Null means providers already exist, the gateway was unreachable, or the user
            // declined.
            if (keysightProvider != null)
            {
                ComponentSettings<ModelProviders>.Current.Add(keysightProvider);
                ComponentSettings<ModelProviders>.Current.Save();
                if (keysightProvider.AvailableModels.FirstOrDefault() is { } firstModel)
                {
                    var aiSettings = ComponentSettings<AiSettings>.Current;
                    aiSettings.ModelId = AiSettings.ModelKey(new ModelInfo(keysightProvider, firstModel));
                    aiSettings.Save();
                }
                else
                    TerminalMarkup.WriteLine("[yellow]No models available. Use Refresh Models in provider settings.[/]");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation aborts the whole command. Any other setup failure is only reported, and
            // startup continues without the new provider.
            return 1;
        }
        catch (Exception ex)
        {
            TerminalMarkup.WriteLine("[yellow]Keysight setup failed:[/] " + TerminalMarkup.Escape(ex.Message));
        }
        finally { Console.CancelKeyPress -= cancelHandler; }

        Repl repl;
        // Only InvalidOperationException is reported here; other exception types from CreateRepl
        // propagate.
        try { repl = CreateRepl(); }
        catch (InvalidOperationException ex) { TerminalMarkup.WriteLine("[red]Error:[/] " + TerminalMarkup.Escape(ex.Message)); return 1; }
        return repl.Run(ct);
    }

    static async Task<bool> ReadSetupAnswerAsync(CancellationToken ct)
    {
        // With TreatControlCAsInput set, Ctrl+C arrives as a key (char 0x03) that the inner loop
        // treats as cancel, instead of raising CancelKeyPress. The finally block restores the old
        // mode and ends the prompt line.
        var previousControlC = Console.TreatControlCAsInput;
        Console.TreatControlCAsInput = true;
        try
        {
            // The lambda returns null when no key is pending, so reading never blocks and
            // cancellation stays observable.
            return await ReadSetupAnswerAsync(() => Console.KeyAvailable ? Console.ReadKey(true) : null, Console.Write, ct).ConfigureAwait(false);
        }
        finally
        {
            Console.TreatControlCAsInput = previousControlC;
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Builds the answer from the printable keys typed and echoes each one through write. On Enter
    /// it returns true only for "y" or "yes" after trimming, ignoring case: " Yes " gives true, and
    /// an empty answer gives false, the default No.
    /// </summary>
    internal static async Task<bool> ReadSetupAnswerAsync(Func<ConsoleKeyInfo?> readKey, Action<string> write, CancellationToken ct)
    {
        var answer = "";
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (readKey() is not { } key)
            {
                // Polls every 25 ms; Task.Delay throws if the token is canceled while waiting.
                await Task.Delay(25, ct).ConfigureAwait(false);
                continue;
            }
            // Ctrl+C (0x03), Ctrl+D (0x04), Escape, or C with the Control modifier abort the setup
            // rather than answering No.
            if (key.KeyChar is '\u0003' or '\u0004' || key.Key == ConsoleKey.Escape || key.Key == ConsoleKey.C && key.Modifiers.HasFlag(ConsoleModifiers.Control))
                throw new OperationCanceledException("Setup canceled.", ct);
            if (key.Key == ConsoleKey.Enter)
                return string.Equals(answer.Trim(), "y", StringComparison.OrdinalIgnoreCase) || string.Equals(answer.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
            if (key.Key == ConsoleKey.Backspace)
            {
                if (answer.Length > 0)
                {
                    answer = answer[..^1];
                    // Backspace, space, backspace erases the last echoed character. Backspace on
                    // an empty answer does nothing.
                    write("\b \b");
                }
                continue;
            }
            // Other control keys, such as Tab, add nothing to the answer.
            if (!char.IsControl(key.KeyChar))
            {
                answer += key.KeyChar;
                write(key.KeyChar.ToString());
            }
        }
    }

    /// <summary>
    /// The provider is offered only when none are configured and the gateway answers with a success
    /// status. A silent connect is tried first (tryConnect when supplied, otherwise
    /// provider.TryConnectAsync). Only if that fails is the user asked through confirm, and then
    /// connect runs. Returns null when the gateway is unreachable or the user declines.
    /// </summary>
    internal static async Task<KeysightInternalModelProvider?> OfferKeysightConnectionAsync(
        IEnumerable<ModelProvider> providers, HttpClient http,
        Func<CancellationToken, Task<bool>> confirm,
        Func<KeysightInternalModelProvider, CancellationToken, Task> connect,
        CancellationToken ct,
        Func<KeysightInternalModelProvider, CancellationToken, Task<bool>>? tryConnect = default)
    {
        // Any existing provider skips the offer, so it appears only while the provider list is
        // empty.
        if (providers.Any()) return null;
        try
        {
            // Only the status code matters, so the body is not read.
            using var response = await http.GetAsync("https://ai-gateway.example", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
        }
        catch (HttpRequestException) { return null; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        // A cancellation that arrives after the probe still aborts before any connecting starts.
        ct.ThrowIfCancellationRequested();
        var provider = new KeysightInternalModelProvider();
        // A successful silent connect returns the provider without prompting.
        var connected = tryConnect != null
            ? await tryConnect(provider, ct).ConfigureAwait(false)
            : await provider.TryConnectAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (connected)
            return provider;
        var answer = await confirm(ct).ConfigureAwait(false);
        // Declining returns null, so Execute saves nothing.
        if (!answer) return null;
        ct.ThrowIfCancellationRequested();
        await connect(provider, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return provider;
    }

    internal Repl CreateRepl()
    {
        var aiSettings = ComponentSettings<AiSettings>.Current;
        var dir = Environment.CurrentDirectory;
        // Normal launch restores the most recent session in the working directory; --resume picks a specific id; --restart-checkpoint continues a restart checkpoint; --new-session opts into a fresh one. A missing or corrupt saved session falls back to a fresh one.
        var store = FileSessionStore.CreateDefault();
        SessionState? restored = null;
        // A checkpoint restart needs --resume and forbids --new-session. Any failure here is
        // rewrapped with a "Cannot continue restart:" prefix, so Execute prints it and exits with
        // 1.
        if (RestartCheckpoint != null)
        {
            try
            {
                if (NewSession || string.IsNullOrWhiteSpace(Resume)) throw new InvalidOperationException("A restart checkpoint requires --resume and cannot use --new-session.");
                restored = RestartHandoff.Restore(store, RestartCheckpoint, Resume);
            }
            catch (Exception ex) { throw new InvalidOperationException("Cannot continue restart: " + ex.Message, ex); }
        }
        else if (!NewSession)
        {
            try { restored = !string.IsNullOrWhiteSpace(Resume) ? store.Load(Resume) : store.LoadLatest(dir); }
            catch { restored = null; } // corrupt or unresumable — start fresh
            // Only an explicit --resume id that fails to load gets a warning; an empty LoadLatest
            // starts fresh silently.
            if (!string.IsNullOrWhiteSpace(Resume) && restored == null)
                TerminalMarkup.WriteLine("[yellow]No session found with id '" + TerminalMarkup.Escape(Resume) + "'. Starting a new session.[/]");
        }
        // Only a checkpoint restart switches the process's current directory to the session's
        // saved one; a normal resume keeps the launch directory.
        if (RestartCheckpoint != null && restored != null)
        {
            dir = restored.WorkingDirectory;
            try { Environment.CurrentDirectory = dir; }
            catch (Exception ex) { throw new InvalidOperationException("Cannot restore working directory: " + ex.Message, ex); }
        }
        // Outside a restart, each value falls back from the command-line option to the restored
        // session and then to the saved default. Model and provider resolve independently: with
        // only --provider X and no restored session, the model id comes from the saved default. A
        // restart uses only the restored session's values.
        var modelId = RestartCheckpoint is null ? Model ?? restored?.Model ?? aiSettings.Model?.Id : restored?.Model;
        var providerName = RestartCheckpoint is null ? Provider ?? restored?.Provider ?? aiSettings.Model?.Provider.Name : restored?.Provider;
        ModelInfo? modelInfo = null;
        string? modelNotice = null;
        // The notice applies when a saved ModelId exists, aiSettings.Model supplies neither an id
        // nor a provider, and no options were given.
        if (IsUnconfigured(modelId, providerName) && !string.IsNullOrWhiteSpace(aiSettings.ModelId)
            && Model is null
            && Provider is null)
            modelNotice = $"Saved default model '{aiSettings.ModelId}' is unavailable. Select a model with /model.";
        if (!IsUnconfigured(modelId, providerName))
        {
            try
            {
                // A model id without a provider is an error. A provider without a model id falls
                // back to the fixed id on the next line.
                if (providerName is null) throw new InvalidOperationException("A model was specified without a provider.");
                var provider = ComponentSettings<ModelProviders>.Current.Resolve(providerName);
                modelInfo = ResolveModel(provider, modelId ?? "big-pickle", restored?.ReasoningEffort);
            }
            catch (Exception ex)
            {
                // With no options and no restart, a failure becomes a notice, and the Repl starts
                // without a session so the user can pick a model with /model. Otherwise the
                // failure is fatal.
                if (!CanSelectReplacementModel(RestartCheckpoint, Model, Provider)) throw new InvalidOperationException(ex.Message, ex);
                modelNotice = ex.Message + " Select a model with /model to continue.";
            }
        }
        if (RestartCheckpoint != null && modelInfo is null)
            throw new InvalidOperationException("Cannot continue restart without a configured model.");
        // A restored session holding a pending restart request cannot continue without a model, so
        // resuming is refused.
        if (modelInfo is null && restored?.ContextItems.ContainsKey(RestartRequest.Key) == true)
            throw new InvalidOperationException("Cannot resume: The saved model is unavailable and the session has a pending restart. Restore the model/provider or use --new-session.");
        var sessionId = restored?.Id ?? FileSessionStore.NewId();
        // The session is null whenever no model resolved. A restored state goes through
        // AgentSession.FromState; otherwise a new session uses the restored-or-new id.
        var session = modelInfo is null ? null : restored is null ? new AgentSession(modelInfo, new SessionContext(dir), aiSettings.DefaultSystemPrompt, sessionId) : AgentSession.FromState(restored, modelInfo, aiSettings.DefaultSystemPrompt);
        var restoredId = session?.Id ?? sessionId;
        var created = session?.Created ?? DateTimeOffset.UtcNow;
        var restart = new RestartContext { WorkingDirectory = dir, ModelOverride = Model, ProviderOverride = Provider };
        // The restored state is passed separately only when no session could be built. The
        // manual-restart echo is requested only outside a checkpoint restart.
        return new Repl(session, modelInfo, store, restoredId, created, dir, restart, restored?.Summary ?? "", restored != null, RestartCheckpoint != null,
            ManualRestart && RestartCheckpoint is null, modelInfo is null ? restored : null, modelNotice);
    }

    internal ModelInfo ResolveModel(ModelProvider provider, string modelId, string? reasoningEffort = null)
    {
        // The model id must match exactly. The error lists every id the provider offers.
        var model = provider.AvailableModels.FirstOrDefault(model => model.Id == modelId);
        if (model == null)
            throw new InvalidOperationException($"Model '{modelId}' not found for provider '{provider.Name}'. Provider offers: {string.Join(", ", provider.AvailableModels.Select(model => model.Id))}");
        return new ModelInfo(provider, model, reasoningEffort);
    }
    /// <summary>
    /// A value counts as configured if either model or provider is set.
    /// </summary>
    internal static bool IsUnconfigured(string? model, string? provider) => model is null && provider is null;
    internal static bool CanSelectReplacementModel(string? restartCheckpoint, string? modelOverride, string? providerOverride)
        => restartCheckpoint is null && modelOverride is null && providerOverride is null;
}
