// Stands in for the host framework's API: ValidatingObject with its rules, and Resource.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace OpenTap;

/// <summary>
/// Gives validation rules (a check, an error message and a property name), an object that raises
/// PropertyChanged, and a resource that Open and Close mark connected.
/// </summary>
public delegate bool IsValidDelegateDefinition();
public delegate string CustomErrorDelegateDefinition();

public class ValidationRule
{
    public ValidationRule(IsValidDelegateDefinition isValid, CustomErrorDelegateDefinition errorDelegate, string propertyName)
    {
        IsValid = isValid; ErrorDelegate = errorDelegate; PropertyName = propertyName;
    }
    public IsValidDelegateDefinition IsValid { get; }
    public CustomErrorDelegateDefinition ErrorDelegate { get; }
    public string ErrorMessage => ErrorDelegate();
    public string PropertyName { get; }
}

public class ValidationRuleCollection : List<ValidationRule>
{
    public void Add(IsValidDelegateDefinition isValid, string errorMessage, params string[] propertyNames) =>
        Add(isValid, () => errorMessage, propertyNames);

    public void Add(IsValidDelegateDefinition isValid, CustomErrorDelegateDefinition errorDelegate, params string[] propertyNames)
    {
        foreach (var name in propertyNames.DefaultIfEmpty(""))
            Add(new ValidationRule(isValid, errorDelegate, name));
    }
}

public interface IValidatingObject : INotifyPropertyChanged
{
    ValidationRuleCollection Rules { get; }
}

/// <summary>
/// Rules are only stored here; OpenTAP's ValidatingObject also checks them and reports failures
/// through IDataErrorInfo.
/// </summary>
public abstract class ValidatingObject : IValidatingObject
{
    [XmlIgnore, Browsable(false)]
    public ValidationRuleCollection Rules { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public interface IResource : ITapPlugin, INotifyPropertyChanged
{
    string Name { get; set; }
    void Open();
    void Close();
    bool IsConnected { get; }
}

/// <summary>A resource that can be switched off.</summary>
public interface IEnabledResource : IResource
{
    bool IsEnabled { get; set; }
}

public abstract class Resource : ValidatingObject, IResource
{
    string name;

    protected Resource() => name = TypeData.FromType(GetType()).GetDisplayAttribute().Name;

    [Display("Name", Group: "Common", Order: -1000)]
    public string Name { get => name; set { name = value; OnPropertyChanged(); } }

    [XmlIgnore, Browsable(false)]
    public bool IsConnected { get; private set; }

    public virtual void Open() => IsConnected = true;
    public virtual void Close() => IsConnected = false;

    /// <summary>Tells that the resource is in use (nothing here listens).</summary>
    public void OnActivity() { }

    public override string ToString() => Name;
}
