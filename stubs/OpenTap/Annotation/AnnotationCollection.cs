// Stands in for the host framework's annotation API: AnnotationCollection and the annotation interfaces.
using System.Collections;

namespace OpenTap;

public interface IAnnotation { }

/// <summary>An annotation that reads its state from, and writes it to, the object it annotates.</summary>
public interface IOwnedAnnotation : IAnnotation
{
    void Read(object source);
    void Write(object source);
}

public interface IObjectValueAnnotation : IAnnotation { object? Value { get; set; } }
public interface IMemberAnnotation : IAnnotation { IMemberData Member { get; } }
public interface IReflectionAnnotation : IAnnotation { ITypeData ReflectionInfo { get; } }
public interface IMembersAnnotation : IAnnotation { IEnumerable<AnnotationCollection> Members { get; } }

public interface IDisplayAnnotation : IAnnotation
{
    string Name { get; }
    string? Description { get; }
    string[] Group { get; }
    double Order { get; }
}

public interface IAccessAnnotation : IAnnotation
{
    bool IsReadOnly { get; }
    bool IsVisible { get; }
}

public interface IStringReadOnlyValueAnnotation : IAnnotation { string? Value { get; } }
public interface IStringValueAnnotation : IStringReadOnlyValueAnnotation { new string? Value { get; set; } }
public interface IEnabledAnnotation : IAnnotation { bool IsEnabled { get; } }
public interface IAvailableValuesAnnotation : IAnnotation { IEnumerable AvailableValues { get; } }
public interface IAvailableValuesAnnotationProxy : IAnnotation { IEnumerable<AnnotationCollection> AvailableValues { get; } }
public interface IMultiSelectAnnotationProxy : IAnnotation { IEnumerable<AnnotationCollection> SelectedValues { get; set; } }

/// <summary>An <see cref="Enabled{T}"/> value: its IsEnabled and Value members.</summary>
public interface IEnabledValueAnnotation : IAnnotation
{
    AnnotationCollection IsEnabled { get; }
    AnnotationCollection Value { get; }
}

public interface IErrorAnnotation : IAnnotation { IEnumerable<string> Errors { get; } }
public interface IMethodAnnotation : IAnnotation { void Invoke(); }

public interface ICollectionAnnotation : IAnnotation
{
    IEnumerable<AnnotationCollection> AnnotatedElements { get; set; }
    AnnotationCollection NewElement();
}

public interface IBasicCollectionAnnotation : IAnnotation { IEnumerable Elements { get; set; } }
public interface IFixedSizeCollectionAnnotation : IAnnotation { bool IsFixedSize { get; } }

/// <summary>The annotations of one object or member value.</summary>
public class AnnotationCollection : IEnumerable<IAnnotation>
{
    readonly List<object> annotations = new();

    /// <summary>The collection this one is a member or element of; Write goes on up through it.</summary>
    internal AnnotationCollection? Parent { get; init; }

    /// <summary>The object the annotated value belongs to (the owner of a member, or the annotated object itself).</summary>
    public object? Source { get; init; }

    public void Add(IAnnotation annotation) => annotations.Add(annotation);
    internal void Add(DisplayAttribute display) => annotations.Add(display);

    /// <summary>The newest annotation of the given kind.</summary>
    public T? Get<T>() where T : class => annotations.OfType<T>().LastOrDefault();

    public IEnumerable<T> GetAll<T>() => annotations.OfType<T>();

    public void Read()
    {
        if (Source == null) return;
        foreach (var owned in GetAll<IOwnedAnnotation>().ToArray())
            owned.Read(Source);
    }

    /// <summary>Writes the value into Source, then the parent's value into its source, up to the root.</summary>
    public void Write()
    {
        if (Source != null)
            foreach (var owned in GetAll<IOwnedAnnotation>().Reverse().ToArray())
                owned.Write(Source);
        Parent?.Write();
    }

    public static AnnotationCollection Annotate(object? obj)
    {
        var annotation = new AnnotationCollection { Source = obj };
        Annotator.Build(annotation, null, TypeData.FromType(obj?.GetType() ?? typeof(object)), obj);
        return annotation;
    }

    public IEnumerator<IAnnotation> GetEnumerator() => annotations.OfType<IAnnotation>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
