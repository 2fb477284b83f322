/*
 * Runs an OpenTAP package action on its own TapThread and turns everything it reports into one
 * text result. RunAsync bridges the thread to a task and maps caller cancellation onto a thread
 * abort. Run wraps the action in a new session and routes user-input requests to
 * PackageUserInputInterface and log events to PackageLogListener. It then builds the reply from
 * progress messages, log entries, the error event and the exit code. Failures come back as text
 * starting with Error:.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpenTap.Diagnostic;
using OpenTap.Package;

namespace OpenTap.Ai.Tools;

internal static class PackageToolRunner
{
    /// <summary>
    /// 50 * 1024 = 51,200 characters. Append stops adding once the buffer reaches this size, and
    /// the final text is cut to it.
    /// </summary>
    private const int MaxOutputChars = 50 * 1024;

    public static async Task<string> RunAsync(PackageAction action, CancellationToken ct)
    {
        // Running continuations asynchronously keeps the awaiting caller from resuming on the
        // package thread when the result is set.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Package APIs keep OpenTAP session state on Thread.CurrentThread.
        // A dedicated thread prevents cross-request state races and ExecutionContext flow.
        var thread = TapThread.Start(() =>
        {
            try { completion.TrySetResult(Run(action, TapThread.Current.AbortToken)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || TapThread.Current.AbortToken.IsCancellationRequested)
            { completion.TrySetCanceled(ct.IsCancellationRequested ? ct : TapThread.Current.AbortToken); }
            catch (Exception ex) { completion.TrySetResult("Error: package operation failed: " + ex.Message); }
        }, "OpenTAP package operation");

        // Cancelling ct aborts the thread, and WaitAsync ends the wait at once, so the caller can
        // return before the package thread has finished.
        using var registration = ct.Register(thread.Abort);
        return await completion.Task.WaitAsync(ct);
    }

    private static string Run(PackageAction action, CancellationToken ct)
    {
        var output = new StringBuilder();
        var listener = new PackageLogListener();
        Exception? error = null;
        // Linking lets the input interface stop the action without cancelling the caller's token,
        // while the caller's token still cancels it.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var input = new PackageUserInputInterface(source);

        action.ProgressUpdate += (_, message) => Append(output, message);
        action.Error += exception => error = exception;

        int result;
        // Catch order matters. Caller cancellation is rethrown so RunAsync reports a cancelled
        // task. Any failure after an input request returns that request's JSON, because the
        // interface cancels and throws. Other exceptions become an error string.
        try
        {
            using var session = Session.Create(SessionOptions.OverlayComponentSettings | SessionOptions.RedirectLogging);
            UserInput.SetInterface(input);
            Log.AddListener(listener);
            result = action.Execute(source.Token);
            Log.Flush();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (input.RequestView is not null) { return input.RequestView; }
        catch (Exception) when (input.RequestView is not null) { return input.RequestView; }
        catch (Exception ex) { return "Error: package operation failed: " + ex.Message; }
        finally { try { Log.RemoveListener(listener); } catch { } }

        // An input request also takes precedence when the action returned normally after making
        // it.
        if (input.RequestView is not null)
            return input.RequestView;

        foreach (var entry in listener.GetEntries())
            Append(output, entry);
        var text = output.ToString().Trim();
        // A single message can push the buffer past the cap, so the text is cut here and marked.
        if (text.Length > MaxOutputChars)
            text = text[..MaxOutputChars] + "\n[output truncated]";

        // An error event takes precedence over a non-zero exit code, and both append any gathered
        // output after a line break.
        if (error is not null)
            return "Error: package operation failed: " + error.Message + Suffix(text);
        if (result != 0)
            return $"Error: package manager exited with code {result}.{Suffix(text)}";
        return text.Length > 0 ? text : "Package operation completed successfully.";
    }

    private static void Append(StringBuilder output, string message)
    {
        if (string.IsNullOrWhiteSpace(message) || output.Length >= MaxOutputChars)
            return;
        output.AppendLine(message);
    }

    private static string Suffix(string output) => output.Length > 0 ? Environment.NewLine + output : "";

    // Package actions may request user input internally. The harness is non-interactive, so
    // provide the model those existing data members and stop the package operation.
    internal sealed class PackageUserInputInterface : IUserInputInterface
    {
        private CancellationTokenSource Abort { get; }
        public PackageUserInputInterface(CancellationTokenSource abort) => Abort = abort;
        public string? RequestView { get; private set; }

        public void RequestUserInput(object dataObject, TimeSpan timeout, bool modal)
        {
            // Cancelling the linked source ends the action. Because the caller's token is
            // untouched, Run reaches its RequestView catch instead of rethrowing.
            Abort.Cancel();
            // The user interface is the model here.
            RequestView = JsonSerializer.Serialize(new
            {
                status = "user_input_required",
                message = "Package operation stopped. Review the request and retry with a corrected, exact query to continue.",
                inputs = AnnotatedObjectView.Describe(dataObject),
            });
            throw new OperationCanceledException(Abort.Token);
        }
    }

    private sealed class PackageLogListener : TraceListener
    {
        /// <summary>
        /// Keeps at most the newest 5000 messages in a concurrent queue, dropping the oldest as new
        /// ones arrive.
        /// </summary>
        private const int MaxEntries = 5000;
        private readonly ConcurrentQueue<string> entries = new();

        public override void TraceEvents(IEnumerable<Event> events)
        {
            foreach (var entry in events)
            {
                entries.Enqueue(entry.Message);
                while (entries.Count > MaxEntries)
                    entries.TryDequeue(out _);
            }
        }

        public IReadOnlyList<string> GetEntries() => entries.ToArray();
    }
}
