namespace AIPanel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using OpenTap;
    using OpenTap.Ai;
    using OpenTap.Ai.Models;
    using OpenTap.Ai.Providers.AzureFoundry;
    using OpenTap.Ai.Providers.Keysight;
    using OpenTap.Ai.Settings;

    /// <summary>
    /// The guided flow a user walks through to make a model provider usable. It runs when the panel
    /// has no usable model — on Keysight's network it goes straight to sign-in — and when the user
    /// wants to add another provider.
    /// </summary>
    public sealed class AiSetupGuide : Guide
    {
        private const int MaxListedModels = 50;

        private static readonly TraceSource Log = OpenTap.Log.CreateSource("AI Panel Setup");

        // Bounded: one unanswered probe must not stall the guide. It only decides the kind of menu,
        // so a timeout simply reads as "not here".
        private static readonly HttpClient GatewayProbe = new() { Timeout = TimeSpan.FromSeconds(3) };

        private static readonly Choice SignIn = Option("Sign in…", Step.SignIn);
        private static readonly Choice OtherProvider = Option("Use another provider", Step.OtherProvider);

        private readonly bool _userInitiated;

        // Set only when this guide created the provider itself, so that every way out — cancelling,
        // an endpoint entered wrongly, missing models — leaves the settings as they were instead of a
        // broken provider shadowing the good one.
        private ModelProvider _added;

        // Whether this host is on the Keysight network, resolved once per run: it decides whether the
        // guided Keysight sign-in is offered.
        private bool? _onKeysightNetwork;

        /// <param name="userInitiated">
        /// True when the user asked to add a provider. The guide then skips the automatic jump to the
        /// internal gateway, which exists for the first-run case where there is no provider yet at all.
        /// </param>
        public AiSetupGuide(bool userInitiated = false) => _userInitiated = userInitiated;

        /// <summary>
        /// Display name of the provider the guide finished with, so the caller can say what it set up
        /// without mentioning a provider that the guide did not configure.
        /// </summary>
        public string ProviderName { get; private set; }

        /// <summary>
        /// Id of the model the guide made the default — the caller must not announce another provider
        /// when its model is the one the user was left with.
        /// </summary>
        public string ModelId { get; private set; }

        /// <summary>
        /// Settings key of the model the guide made the default.
        /// </summary>
        public string ModelKey { get; private set; }

        /// <returns>True when a model was selected, false when the guide was cancelled or abandoned.</returns>
        public async Task<bool> RunAsync()
        {
            ShowTitle(_userInitiated ? "Add AI provider" : "Set up AI provider");

            var completed = false;
            try
            {
                // The flag is set only after RunSteps returns true, so the finally block can tell
                // success from every early return or exception.
                completed = await RunSteps();
                return completed;
            }
            finally
            {
                // Only a provider this run registered itself is removed, and only when the run did
                // not finish with a model chosen. An exception thrown by any step also leaves
                // completed false, so the provider is dropped on that path too.
                if (!completed && _added is not null)
                {
                    AiProviderCatalog.Unregister(_added);
                }
            }
        }

        private async Task<bool> RunSteps()
        {
            ModelProvider provider = await FindInternalGateway();

            if (provider is KeysightInternalModelProvider internalGateway)
            {
                var signedIn = await SignInFlow(internalGateway, internalGateway,
                    "Sign in with your Keysight account to use internal AI models?",
                    offerOtherProvider: true);
                // False means the user cancelled sign-in, so the whole guide ends without falling
                // back to the provider list.
                if (signedIn == false)
                {
                    return false;
                }

                // Null is the "Use another provider" answer, not a failure: the guide continues to
                // the provider list instead of returning.
                if (signedIn is null)
                {
                    // "Use another provider": drop the gateway and let the user choose from the
                    // others.
                    AiProviderCatalog.Unregister(_added);
                    // Clearing the field matters because the finally block in RunAsync would
                    // otherwise unregister the gateway a second time on a later cancel.
                    _added = null;
                    // With provider reset to null, the next block runs the full provider choice as
                    // if no gateway had been found.
                    provider = null;
                }
            }

            // The gateway branch has already signed in and loaded its models, so this block runs
            // only for a provider picked from the list.
            if (provider is null)
            {
                provider = await ChooseProvider();
                if (provider is null)
                {
                    return false;
                }

                if (provider is AzureFoundryProvider azure)
                {
                    // The resource name is asked before authorization, so the key or sign-in that
                    // follows applies to a named resource.
                    if (!await ConfigureAzureFoundryResource(azure))
                    {
                        return false;
                    }
                }

                if (!await Authorize(provider))
                {
                    return false;
                }

                // Deployments are listed only after authorization, because listing them needs the
                // credentials just entered.
                if (provider is AzureFoundryProvider configured)
                {
                    if (!await ConfigureAzureFoundryModels(configured))
                    {
                        return false;
                    }
                }
            }

            var model = await ChooseModel(provider);
            if (model is null)
            {
                return false;
            }

            // The selection is saved only when every earlier step has succeeded, so a cancelled
            // run never changes the default model.
            AiProviderCatalog.SaveSelection(model);
            ProviderName = provider.Name;
            ModelId = model.Id;
            ModelKey = AiSettings.ModelKey(model);
            return true;
        }

        /// <summary>
        /// Returns the on-premises Keysight gateway when it is installed and the host is on the
        /// Keysight network, so the guide can offer its own sign-in.
        /// </summary>
        private async Task<KeysightInternalModelProvider> FindInternalGateway()
        {
            // When the user asked to add a provider, this returns null without any network probe.
            if (_userInitiated)
            {
                // Adding another provider: always offer the full list instead of jumping straight to
                // the gateway already in use.
                return null;
            }

            var providers = await AiProviderCatalog.DiscoverAsync(CancellationToken);
            var gateway = providers.OfType<KeysightInternalModelProvider>().FirstOrDefault();
            // The network probe runs only when a gateway is installed, so hosts without one never
            // wait on the three-second timeout.
            if (gateway is null || !await IsOnKeysightNetwork())
            {
                return null;
            }

            // _added is set only when EnsureRegistered reports a new registration, so a gateway
            // that was already configured is never removed on cancel.
            if (AiProviderCatalog.EnsureRegistered(gateway))
            {
                _added = gateway;
            }

            return gateway;
        }

        /// <summary>
        /// Probes the on-premises gateway's public sign-in page — it sits behind Keysight's VPN, so an
        /// answer implies the user is on the Keysight network. Resolved once and reused, because
        /// several steps ask.
        /// </summary>
        private async Task<bool> IsOnKeysightNetwork()
        {
            // The cached result is reused for the whole run, so the probe costs at most one
            // request per guide.
            if (_onKeysightNetwork is { } cached)
            {
                return cached;
            }

            try
            {
                using var response = await GatewayProbe.GetAsync(
                    "https://ai-gateway.example",
                    HttpCompletionOption.ResponseHeadersRead,
                    CancellationToken);
                // Any non-success status counts as off the network, and that answer is cached just
                // like a reachable one.
                return (_onKeysightNetwork = response.IsSuccessStatusCode).Value;
            }
            catch (Exception ex) when (!CancellationToken.IsCancellationRequested)
            {
                Log.Debug("Keysight gateway not reachable: {0}", ex.Message);
                return (_onKeysightNetwork = false).Value;
            }
        }

        /// <summary>
        /// The providers the guide may start from. The Keysight gateway is listed only when the host
        /// is on the Keysight network.
        /// </summary>
        private async Task<List<ModelProvider>> SelectableProviders(IReadOnlyList<ModelProvider> providers)
        {
            var gateway = providers.OfType<KeysightInternalModelProvider>().FirstOrDefault();
            var offerGateway = gateway is not null && await IsOnKeysightNetwork();
            return providers
                .Where(candidate => candidate is not KeysightInternalModelProvider || (offerGateway && candidate == gateway))
                .ToList();
        }

        private async Task<ModelProvider> ChooseProvider()
        {
            var selectable = await SelectableProviders(await AiProviderCatalog.DiscoverAsync(CancellationToken));
            if (selectable.Count == 0)
            {
                await Tell("No model providers are installed, so this panel cannot be configured.", "OK");
                return null;
            }

            ShowTitle($"{BaseTitle} — Provider");

            var selected = await Select(
                    ProviderQuestion(),
                    selectable.Select(candidate => Option(candidate.Name, candidate)))
                as ModelProvider;
            if (selected is null)
            {
                return null;
            }

            // The same ownership rule as for the gateway applies: the guide owns only a provider
            // it registered itself, and only that one is rolled back.
            if (AiProviderCatalog.EnsureRegistered(selected))
            {
                _added = selected;
            }

            return selected;
        }

        private string ProviderQuestion() =>
            "Which AI provider do you want to use?";

        private async Task<bool> ConfigureAzureFoundryResource(AzureFoundryProvider azure)
        {
            // A resource name that was already set is kept, and the prompt is skipped.
            if (!string.IsNullOrWhiteSpace(azure.ResourceName))
            {
                return true;
            }

            ShowTitle($"{BaseTitle} — {azure.Name} resource");
            var name = await AskValue(
                $"Name of the Azure AI Foundry resource the models are deployed in.",
                "Find it with your deployments at https://ai.azure.com") as string;
            if (name is null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            azure.ResourceName = name.Trim();
            return true;
        }

        private async Task<bool> ConfigureAzureFoundryModels(AzureFoundryProvider azure)
        {
            // A non-empty model list already configured is never overwritten by this step.
            if (azure.Models.Count > 0)
            {
                // Whatever is already configured is the source of truth.
                return true;
            }

            // The query runs off the UI thread because reading SelectableModelIds may block. Blank
            // ids are dropped, and ids differing only in case are merged.
            var available = await Task.Run(() => azure.SelectableModelIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(), CancellationToken);
            if (available.Count == 0)
            {
                await Tell(
                    $"{azure.Name} reports no models. Check the resource name and API key, then add the provider again.",
                    "OK");
                return false;
            }

            ShowTitle($"{BaseTitle} — {azure.Name} deployments");
            var selected = await SelectMany(
                    $"Which models are deployed in '{azure.ResourceName}'? Add them one at a time.",
                    available.Take(MaxListedModels).Select(id => Option(id)),
                    "Done");
            if (selected is null)
            {
                return false;
            }

            // The result replaces the list entirely; choosing "Done" with nothing selected leaves
            // the list empty.
            azure.Models = selected.OfType<string>().ToList();
            return true;
        }

        /// <returns>True when the provider is ready to use, false when it is cancelled or abandoned.</returns>
        private async Task<bool> Authorize(ModelProvider provider)
        {
            // A provider that brings its own sign-in keeps it; the others are authorized with an
            // API key.
            if (provider is ISignInModelProvider signIn)
            {
                // Null, the "other provider" answer, cannot come back here because
                // offerOtherProvider is false, and it would count as not authorized anyway.
                return await SignInFlow(provider, signIn) == true;
            }

            var keyProperty = AiProviderCatalog.FindApiKeyProperty(provider);
            if (keyProperty == null)
            {
                // A provider with no API-key property needs no credentials, so it counts as ready.
                return true;
            }

            // The key may already be set from an earlier provider or an edit: never ask twice.
            if (AiProviderCatalog.HasApiKey(provider, keyProperty))
            {
                return true;
            }

            ShowTitle($"{BaseTitle} — {provider.Name} API key");
            var apiKey = await AskValue(
                $"Paste your {provider.Name} API key.",
                ApiKeyHint(provider.Name)) as string;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return false;
            }

            AiProviderCatalog.SetApiKey(provider, keyProperty, apiKey);
            return true;
        }

        /// <summary>
        /// Signs in again from an existing provider's settings dialog, without first trying to reuse
        /// the stored sign-in.
        /// </summary>
        public async Task<bool> SignInAgainAsync(ModelProvider provider)
        {
            ShowTitle($"{provider.Name} sign-in");

            if (provider is not ISignInModelProvider signIn)
            {
                return false;
            }

            // forceSignIn skips TryConnect, so a stored sign-in is never reused here.
            return await SignInFlow(provider, signIn, forceSignIn: true) == true;
        }

        /// <returns>
        /// True when the provider is signed in, false when abandoned, and null when the user picked
        /// <see cref="OtherProvider"/>.
        /// </returns>
        private async Task<bool?> SignInFlow(
            ModelProvider provider,
            ISignInModelProvider signIn,
            string question = null,
            bool offerOtherProvider = false,
            bool forceSignIn = false)
        {
            ShowTitle($"{BaseTitle} — {provider.Name} sign-in");

            if (!forceSignIn && await TryConnect(provider, signIn))
            {
                return true;
            }

            // The direct sign-in path has only one choice to offer, so the first menu is skipped
            // and the browser sign-in starts at once.
            var choices = offerOtherProvider ? new[] { SignIn, OtherProvider } : new[] { SignIn };
            var startSignIn = !offerOtherProvider;

            while (true)
            {
                var action = startSignIn ? Step.SignIn : await Select(question, choices);
                startSignIn = false;

                // Select answers with the step value stored in a choice, so Equals compares enum
                // values; any other answer, such as a cancel, ends the flow as abandoned.
                if (Equals(action, Step.OtherProvider))
                {
                    return null;
                }

                if (!Equals(action, Step.SignIn))
                {
                    return false;
                }

                try
                {
                    if (!await BrowserSignIn(signIn))
                    {
                        return false;
                    }

                    if (provider is KeysightInternalModelProvider gateway)
                    {
                        await EnsureGatewayModels(gateway);
                    }

                    return true;
                }
                catch (Exception ex) when (!CancellationToken.IsCancellationRequested)
                {
                    // Sign-in can fail for human reasons — a wrong password, little time left on the
                    // emailed code. Offer the same choices again instead of ending the whole flow.
                    Log.Warning("Sign-in for '{0}' failed: {1}", provider.Name, ex.Message);
                    Log.Debug(ex);
                    // The failure message replaces the question, so the next menu shows why the
                    // previous attempt failed.
                    question = $"Sign-in failed: {ex.Message}";
                }
            }
        }

        private async Task<bool> TryConnect(ModelProvider provider, ISignInModelProvider signIn)
        {
            try
            {
                return await Task.Run(() => signIn.TryConnectAsync(CancellationToken), CancellationToken);
            }
            catch (Exception ex) when (!CancellationToken.IsCancellationRequested)
            {
                // Reusing an earlier sign-in is an optimization; it must never abandon the guide.
                Log.Debug("Could not reuse the sign-in of '{0}': {1}", provider.Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The gateway's models are only discovered at runtime: without this, the guide would offer
        /// no models to choose from.
        /// </summary>
        private async Task EnsureGatewayModels(KeysightInternalModelProvider gateway)
        {
            // Models that are already loaded are not fetched again.
            if (gateway.AvailableModels.Length > 0)
            {
                return;
            }

            try
            {
                await Task.Run(() => gateway.RefreshModelsAsync(CancellationToken), CancellationToken);
            }
            catch (Exception ex) when (!CancellationToken.IsCancellationRequested)
            {
                // A failed refresh still lets sign-in succeed; ChooseModel then reports that there
                // are no models.
                Log.Warning("Could not load the models of '{0}': {1}", gateway.Name, ex.Message);
            }
        }

        private async Task<bool> BrowserSignIn(ISignInModelProvider provider)
        {
            using var login = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);

            var lastMessage = "Finish signing in in your browser, then come back here.";
            string hint = null;
            var notices = new Queue<SignInNotice>();
            // RunContinuationsAsynchronously stops SetResult, called under the lock on the sign-in
            // thread, from running the UI loop inline.
            var progress = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            var login1 = Task.Run(
                () => provider.SignInAsync(
                    notice =>
                    {
                        // Each prompt crosses from the sign-in task to this UI loop, which shows it
                        // while waiting.
                        if (notice is null)
                        {
                            return;
                        }

                        lock (notices)
                        {
                            notices.Enqueue(notice);
                            // TrySetResult is used because several notices can arrive before the
                            // loop swaps in a new source.
                            progress.TrySetResult(true);
                        }
                    },
                    login.Token),
                login.Token);

            try
            {
                // The loop wakes on either completion or a new notice. If WaitFor returns false,
                // the user left the wait, and the method returns false.
                while (await WaitFor(Task.WhenAny(login1, progress.Task), lastMessage, hint))
                {
                    if (login1.IsCompleted)
                    {
                        // Awaiting the finished task rethrows a sign-in failure, which SignInFlow
                        // catches to offer a retry.
                        await login1;
                        return true;
                    }

                    lock (notices)
                    {
                        while (notices.TryDequeue(out var notice))
                        {
                            if (!string.IsNullOrWhiteSpace(notice.Message))
                            {
                                lastMessage = notice.Message;
                            }

                            if (notice.Url != null)
                            {
                                // A notice that carries a URL takes priority over a notice with
                                // only a code, because the fallback hint already includes the
                                // code.
                                hint = FallbackHint(notice);
                            }
                            else if (!string.IsNullOrWhiteSpace(notice.UserCode))
                            {
                                hint = $"Sign-in code: {notice.UserCode}";
                            }
                        }

                        // The completion source is replaced under the same lock as the queue, so a
                        // notice that arrives after draining is never lost.
                        progress = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                }

                return false;
            }
            finally
            {
                // The sign-in task outlives the wait when the wait is cancelled or fails: stop it and
                // let it finish before leaving.
                login.Cancel();
                try
                {
                    // Exceptions are swallowed here only to wait for the task to stop; the outcome
                    // was already decided in the try block.
                    await login1;
                }
                catch
                {
                }
            }
        }

        private static string FallbackHint(SignInNotice notice)
        {
            // If the browser could not be opened, the notice still carries everything needed to
            // finish by hand.
            return string.IsNullOrEmpty(notice.UserCode)
                ? $"If your browser didn't open, sign in at {notice.Url}"
                : $"If your browser didn't open, sign in at {notice.Url} with code {notice.UserCode}";
        }

        private async Task<ModelInfo> ChooseModel(ModelProvider provider)
        {
            ShowTitle($"{BaseTitle} — Model");

            // AvailableModels is read off the UI thread, and each definition is wrapped with its
            // provider so the selection can be saved.
            var models = await Task.Run(
                () => provider.AvailableModels.Select(definition => new ModelInfo(provider, definition)).ToList(),
                CancellationToken);
            if (models.Count == 0)
            {
                await Tell(
                    $"{provider.Name} reports no models. The credentials are usually the cause — check them in AI settings and add the provider again.",
                    "OK");
                return null;
            }

            var selected = await Select(
                $"Choose the {provider.Name} model to use by default.",
                models.Take(MaxListedModels));

            if (selected is ModelInfo model)
            {
                return model;
            }

            if (!ReferenceEquals(selected, Cancel))
            {
                // The only non-model value Select should produce is Cancel; anything else is logged.
                Log.Warning("Model selection returned an unexpected {0}; setup cannot continue.", selected?.GetType().Name ?? "null");
            }

            return null;
        }

        /// <summary>
        /// This is the same text as the initial title, so every step title keeps the add or setup
        /// wording.
        /// </summary>
        private string BaseTitle => _userInitiated ? "Add AI provider" : "Set up AI provider";

        /// <summary>
        /// Where to get an API key for a provider this panel knows — keeps the prompt to where to
        /// look, instead of walking the user through a provider's own console here. Null for an
        /// unfamiliar provider.
        /// </summary>
        private static string ApiKeyHint(string providerName) => providerName switch
        {
            "Anthropic" => "Need a key? Create one at https://console.anthropic.com/settings/keys",
            "OpenAI" => "Need a key? Create one at https://platform.openai.com/api-keys",
            "Azure" => "Need a key? It is the resource's own key, listed at https://ai.azure.com",
            _ => null,
        };

        private enum Step
        {
            SignIn,
            OtherProvider,
        }
    }
}
