// Stands in for the host framework's API: the test-plan types the desktop panel (007) and the CSV part compile against (compile only).
namespace OpenTap;

public interface ITestStepParent
{
    ITestStepParent? Parent { get; set; }
    TestStepList ChildTestSteps { get; }
}

public interface ITestStep : ITestStepParent, ITapPlugin
{
    Guid Id { get; set; }
    string Name { get; set; }
    bool Enabled { get; set; }
}

public class TestStepList : List<ITestStep> { }

public abstract class TestStep : ValidatingObject, ITestStep
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public ITestStepParent? Parent { get; set; }
    public TestStepList ChildTestSteps { get; } = new();
    public abstract void Run();
}

public abstract class ResultListener : Resource, IResultListener { }

[Display("Results")]
public class ResultSettings : ComponentSettingsList<ResultSettings, ResultListener> { }

public class TestPlanRun { }

public class TestPlan : ITestStepParent
{
    public string Name { get; set; } = "";
    public string? Path { get; set; }
    public ITestStepParent? Parent { get; set; }
    public TestStepList ChildTestSteps { get; } = new();

    /// <summary>
    /// Load, both Save overloads and Execute throw NotSupportedException in this stub, whereas
    /// OpenTAP's TestPlan reads, writes and runs plans.
    /// </summary>
    public static TestPlan Load(string path) => throw new NotSupportedException("Test plans are not part of this stand-in.");
    public void Save(string path) => throw new NotSupportedException("Test plans are not part of this stand-in.");
    public void Save(Stream stream) => throw new NotSupportedException("Test plans are not part of this stand-in.");
    public TestPlanRun Execute(IEnumerable<IResultListener> resultListeners, IEnumerable<ResultParameter>? metaData, HashSet<ITestStep> stepsOverride) =>
        throw new NotSupportedException("Test plans are not part of this stand-in.");
}

public interface IResultListener : IResource { }
public class ResultParameter { }
