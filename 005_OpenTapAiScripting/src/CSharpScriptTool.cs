/*
 * Runs a C# script submission against a script runtime stored in the session, so variables and
 * definitions from earlier calls stay available, and returns either the final value's text or an
 * error message. The saved state and the compilation session are fetched first and given to the
 * runtime only when it is first created. The script runs synchronously on its own TapThread, and
 * its result, failure or cancellation is passed back through a TaskCompletionSource. Cancelling
 * the caller's token aborts that thread and rethrows the cancellation instead of reporting an
 * error.
 */
using OpenTap.Ai.Models;


namespace OpenTap.Ai.Scripting;

[Display("script",
    "Run stateful C# for calculations and data transformations. Only variables marked [Persist] survive session restoration.")]
[ContextFree]
public sealed class CSharpScriptTool : ITextTool
{
    [Display("code", "C# script submission. The final non-null value is returned using ToString().")]
    public string Code { get; set; } = "";
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.ReflectAndExecute;
    public bool AdvertiseAlways => true;
    public bool IsAvailable(IterationContext context) => true;

    public async Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Code))
            return "Error: code is required.";
        try
        {
            var saved = context.IterationContext.Session.GetOrCreate("OpenTap.Ai.CSharpScriptState", () => new CSharpScriptState());
            var compilations = CSharpCompilationSession.GetOrCreate(context.IterationContext.Session);
            // Both factory delegates run only on the first call in a session; later calls reuse
            // the same runtime.
            CSharpScriptRuntime scripts = context.IterationContext.Session.GetOrCreate("OpenTap.Ai.CSharpScriptRuntime", () => new CSharpScriptRuntime(saved, compilations));
            // Asynchronous continuations keep the awaiting code from resuming inline on the script
            // thread when the result is set.
            var completion = new TaskCompletionSource<CSharpScriptRuntime.Completion>(TaskCreationOptions.RunContinuationsAsynchronously);
            void exec()
            {
                try
                {
                    // GetResult blocks this thread until the script finishes and rethrows the
                    // script's own exception, not an AggregateException.
                    completion.TrySetResult(scripts.ExecuteAsync(Code, ct).GetAwaiter().GetResult());
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested || TapThread.Current.AbortToken.IsCancellationRequested)
                {
                    // Records whichever token actually caused the cancellation.
                    completion.TrySetCanceled(ct.IsCancellationRequested ? ct : TapThread.Current.AbortToken);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            }

            var thread = TapThread.Start(exec, "C# script");
            // Disposing the registration at method exit stops a later cancellation from aborting
            // the thread after the call has returned.
            using var _ = ct.Register(thread.Abort);
            // WaitAsync lets the call return on cancellation even if the aborted thread has not
            // finished yet.
            var value = await completion.Task.WaitAsync(ct);
            return value.Value?.ToString() ?? "Script completed. No value was returned.";
        }
        catch (Microsoft.CodeAnalysis.Scripting.CompilationErrorException ex)
        {
            return "Error: C# compilation failed:\n" + string.Join("\n", ex.Diagnostics);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return $"Error: C# script failed: {ToolError.Describe(ex)}";
        }
    }
}
