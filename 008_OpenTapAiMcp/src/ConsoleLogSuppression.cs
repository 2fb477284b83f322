using System;
using System.Collections.Generic;
using System.Linq;
using OpenTap.Diagnostic;

namespace OpenTap.Ai.Mcp;

/// <summary>Temporarily removes OpenTAP's console listener from this process so its logging cannot reach the stdout owned by an MCP server.</summary>
public class ConsoleLogSuppression : IDisposable
{
    private readonly List<ILogListener> listeners = [];

    public ConsoleLogSuppression()
    {
        // The matches are copied to a list first, so no listener is removed while the listener
        // query is still being enumerated.
        foreach (var listener in Log.GetListeners().OfType<ConsoleTraceListener>().ToList())
        {
            Log.RemoveListener(listener);
            listeners.Add(listener);
        }
    }

    public void Dispose()
    {
        foreach (var listener in listeners)
            Log.AddListener(listener);
    }
}
