/*
 * Wraps a plan host and turns change notifications into three events. Each On method builds a
 * fresh event-args object and raises its event synchronously on the calling thread. With no
 * subscribers, the null-conditional Invoke makes that method do nothing.
 */
namespace OpenTap.Ai.Tools;

/// <summary>
/// The test-plan tools' view of their host; the tools raise the change events so the host can
/// show what they changed.
/// </summary>
public sealed class OpenTapToolContext(ITestPlanToolsHost host)
{
    public ITestPlanToolsHost Host { get; } = host;

    public event EventHandler<TestPlanChangedEventArgs>? TestPlanChanged;
    public event EventHandler<TestStepChangedEventArgs>? TestStepChanged;
    public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    public void OnTestPlanChanged(TestPlan plan) => TestPlanChanged?.Invoke(this, new TestPlanChangedEventArgs(plan));
    public void OnTestStepChanged(Guid stepId, string? memberName) => TestStepChanged?.Invoke(this, new TestStepChangedEventArgs(stepId, memberName));
    public void OnSettingsChanged(object settings) => SettingsChanged?.Invoke(this, new SettingsChangedEventArgs(settings));
}

public sealed class TestPlanChangedEventArgs(TestPlan testPlan) : EventArgs
{
    public TestPlan TestPlan { get; } = testPlan;
}

public sealed class TestStepChangedEventArgs(Guid stepId, string? memberName) : EventArgs
{
    public Guid StepId { get; } = stepId;
    /// <summary>
    /// Null whenever the caller passed no member name; it is stored as given.
    /// </summary>
    public string? MemberName { get; } = memberName;
}

public sealed class SettingsChangedEventArgs(object settings) : EventArgs
{
    /// <summary>
    /// Typed as object, so subscribers must cast it to whatever settings type the caller passed.
    /// </summary>
    public object Settings { get; } = settings;
}
