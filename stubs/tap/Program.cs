// Stands in for the host's `tap` command: lists the ICliActions of the install folder and runs one.
using OpenTap;
using OpenTap.Cli;

var log = Log.CreateSource("tap");
Log.AddListener(new ConsoleTraceListener());

var actions = TypeData.GetDerivedTypes<ICliAction>().Where(t => t.CanCreateInstance)
    .Select(t => (Type: t, Path: t.GetDisplayAttribute().Group.Append(t.GetDisplayAttribute().Name).ToArray()))
    .OrderBy(a => string.Join(" ", a.Path), StringComparer.Ordinal).ToList();

// The action whose group and name match the most leading arguments.
var match = actions.Where(a => a.Path.Length <= args.Length && a.Path.SequenceEqual(args.Take(a.Path.Length)))
    .OrderByDescending(a => a.Path.Length).FirstOrDefault();
if (match.Type == null)
{
    if (args.Length > 0) log.Error("Unknown command '{0}'.", string.Join(" ", args));
    Console.WriteLine("Valid commands:");
    foreach (var a in actions)
        Console.WriteLine($"  {string.Join(" ", a.Path),-28} {a.Type.GetDisplayAttribute().Description}");
    return args.Length > 0 ? 1 : 0;
}

var action = (ICliAction)match.Type.CreateInstance();
try { CommandLineBinder.Bind(action, args.Skip(match.Path.Length)); }
catch (ArgumentException ex) { log.Error(ex.Message); return 1; }

// Ctrl+C aborts the main thread, whose abort token is the action's cancellation token; a second Ctrl+C ends the process.
var main = TapThread.Current;
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = !main.AbortToken.IsCancellationRequested;
    main.Abort();
};
try
{
    return action.Execute(main.AbortToken);
}
catch (OperationCanceledException) when (main.AbortToken.IsCancellationRequested)
{
    log.Info("Cancelled.");
    return 1;
}
catch (Exception ex)
{
    log.Error(ex.Message);
    log.Debug(ex);
    return 1;
}
finally
{
    Log.Flush();
}
