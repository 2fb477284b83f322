// Stands in for the host framework's annotation API: the annotations it builds over live objects.
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace OpenTap;

static class Annotator
{
    const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static void Build(AnnotationCollection a, IMemberData? member, ITypeData type, object? value)
    {
        // Annotations here come from this fixed list, whereas the real framework gathers them from
        // IAnnotator plug-ins, so plug-in annotators take no part.
        a.Add(new ObjectValueAnnotation(member) { Value = value });
        if (member != null) a.Add(new MemberAnnotation(member));
        a.Add(new ReflectionAnnotation(type));
        var display = (member ?? (IReflectionData)type).GetDisplayAttribute();
        a.Add(display);
        a.Add(new DisplayAnnotation(display));
        var enabledIf = member?.GetAttributes<EnabledIfAttribute>().ToArray() ?? [];
        if (enabledIf.Length > 0) a.Add(new EnabledIfAnnotation(a, enabledIf));
        a.Add(new AccessAnnotation(a, member));
        if (member != null) a.Add(new ErrorAnnotation(a, member));
        if (member is MethodMemberData method)
        {
            a.Add(new MethodAnnotation(a, method.Method));
            return;
        }

        var t = (type as TypeData)?.Type ?? typeof(object);
        if (t == typeof(object) && value != null) t = value.GetType();
        var available = member?.GetAttribute<AvailableValuesAttribute>();
        var isList = t != typeof(string) && typeof(IEnumerable).IsAssignableFrom(t);
        // Numbers convert without their [Unit] here, while the real annotations format and parse
        // such values with the unit and engineering prefixes.
        if (StringConvertProvider.CanConvert(t)) a.Add(new StringValueAnnotation(a, TypeData.FromType(t)));
        else a.Add(new MembersAnnotation(a, type));
        if (available != null || t.IsEnum) a.Add(new AvailableValuesAnnotation(a, available, t));
        if (isList) a.Add(new CollectionAnnotation(a, t));
        if (t.IsEnum && t.IsDefined(typeof(FlagsAttribute)) || isList && available != null) a.Add(new MultiSelectAnnotation(a, t));
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Enabled<>)) a.Add(new EnabledValueAnnotation(a));
    }

    /// <summary>The properties of the type, and its parameterless methods marked [Browsable(true)] or [Display].</summary>
    static IEnumerable<IMemberData> MembersOf(ITypeData type) => type.GetMembers().Concat(
        (type as TypeData)?.Type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => !m.IsSpecialName && m.GetParameters().Length == 0
                && (m.GetCustomAttribute<BrowsableAttribute>()?.Browsable == true || m.IsDefined(typeof(DisplayAttribute), true)))
            .Select(m => (IMemberData)new MethodMemberData(m)) ?? []);

    internal static AnnotationCollection Member(AnnotationCollection parent, object? source, IMemberData member)
    {
        var a = new AnnotationCollection { Source = source, Parent = parent };
        Build(a, member, member.TypeDescriptor, source != null && member.Readable ? member.GetValue(source) : null);
        return a;
    }

    internal static AnnotationCollection Element(AnnotationCollection owner, object? value, Type elementType)
    {
        var a = new AnnotationCollection { Source = owner.Get<IObjectValueAnnotation>()!.Value, Parent = owner };
        Build(a, null, TypeData.FromType(value?.GetType() ?? elementType), value);
        return a;
    }

    internal static object? PropertyValue(object? source, string name) => source?.GetType().GetProperty(name, Instance)?.GetValue(source);

    sealed class ObjectValueAnnotation(IMemberData? member) : IObjectValueAnnotation, IOwnedAnnotation
    {
        public object? Value { get; set; }
        public void Read(object source) { if (member is { Readable: true }) Value = member.GetValue(source); }
        public void Write(object source) { if (member is { Writable: true }) member.SetValue(source, Value); }
    }

    sealed class MemberAnnotation(IMemberData member) : IMemberAnnotation { public IMemberData Member => member; }
    sealed class ReflectionAnnotation(ITypeData type) : IReflectionAnnotation { public ITypeData ReflectionInfo => type; }

    sealed class DisplayAnnotation(DisplayAttribute display) : IDisplayAnnotation
    {
        public string Name => display.Name;
        public string? Description => display.Description;
        public string[] Group => display.Group;
        public double Order => display.Order;
    }

    sealed class AccessAnnotation(AnnotationCollection owner, IMemberData? member) : IAccessAnnotation
    {
        public bool IsReadOnly => member is { Writable: false } || owner.Get<IEnabledAnnotation>() is { IsEnabled: false };
        public bool IsVisible => member?.GetAttribute<BrowsableAttribute>()?.Browsable != false
            && owner.Get<EnabledIfAnnotation>() is not { Hidden: true };
    }

    /// <summary>Enabled while every [EnabledIf] property holds one of its values; hidden when a failing one says HideIfDisabled.</summary>
    sealed class EnabledIfAnnotation(AnnotationCollection owner, EnabledIfAttribute[] attributes) : IEnabledAnnotation
    {
        public bool IsEnabled => attributes.All(IsMet);
        public bool Hidden => attributes.Any(x => x.HideIfDisabled && !IsMet(x));
        bool IsMet(EnabledIfAttribute x) => x.PropertyValues.Contains(PropertyValue(owner.Source, x.PropertyName));
    }

    sealed class ErrorAnnotation(AnnotationCollection owner, IMemberData member) : IErrorAnnotation
    {
        public IEnumerable<string> Errors => owner.Source is IValidatingObject v
            ? v.Rules.Where(r => r.PropertyName == member.Name && !r.IsValid()).Select(r => r.ErrorMessage).ToArray()
            : [];
    }

    sealed class StringValueAnnotation(AnnotationCollection owner, ITypeData type) : IStringValueAnnotation
    {
        IObjectValueAnnotation Object => owner.Get<IObjectValueAnnotation>()!;
        public string? Value
        {
            get => StringConvertProvider.TryGetString(Object.Value, out var text) ? text : null;
            set => Object.Value = StringConvertProvider.TryFromString(value ?? "", type, owner.Source, out var result)
                ? result
                : throw new FormatException($"'{value}' is not a valid {type.Name}.");
        }
    }

    /// <summary>The values of the [AvailableValues] property of the owner, or the values of an enum.</summary>
    sealed class AvailableValuesAnnotation(AnnotationCollection owner, AvailableValuesAttribute? attribute, Type type)
        : IAvailableValuesAnnotation, IAvailableValuesAnnotationProxy
    {
        /// <summary>
        /// Every enum value is offered here, including ones marked [Browsable(false)], which the
        /// real annotation leaves out.
        /// </summary>
        public IEnumerable AvailableValues => attribute == null
            ? Enum.GetValues(type).Cast<object>().Distinct().ToArray() // aliases name one value once
            : PropertyValue(owner.Source, attribute.PropertyName) as IEnumerable ?? Array.Empty<object>();

        IEnumerable<AnnotationCollection> IAvailableValuesAnnotationProxy.AvailableValues =>
            AvailableValues.Cast<object?>().Select(AnnotationCollection.Annotate).ToArray();
    }

    /// <summary>The set flags of a flags enum, or the elements of a list that has available values.</summary>
    sealed class MultiSelectAnnotation(AnnotationCollection owner, Type type) : IMultiSelectAnnotationProxy
    {
        IObjectValueAnnotation Object => owner.Get<IObjectValueAnnotation>()!;
        public IEnumerable<AnnotationCollection> SelectedValues
        {
            get => type.IsEnum
                ? Enum.GetValues(type).Cast<Enum>().Where(f => Convert.ToUInt64(f) != 0 && Object.Value is Enum v && v.HasFlag(f))
                    .Select(AnnotationCollection.Annotate).ToArray()
                : owner.Get<ICollectionAnnotation>()!.AnnotatedElements;
            set
            {
                var values = value.Select(x => x.Get<IObjectValueAnnotation>()?.Value).ToArray();
                if (type.IsEnum)
                    Object.Value = Enum.ToObject(type, values.Aggregate(0UL, (flags, x) => flags | Convert.ToUInt64(x)));
                else
                    owner.Get<IBasicCollectionAnnotation>()!.Elements = values;
            }
        }
    }

    /// <summary>The elements of a list or array; Write puts them back into the value (a new array, or the list refilled).</summary>
    sealed class CollectionAnnotation(AnnotationCollection owner, Type type)
        : ICollectionAnnotation, IBasicCollectionAnnotation, IFixedSizeCollectionAnnotation, IOwnedAnnotation
    {
        readonly Type elementType = type.GetEnumerableElementType() ?? typeof(object);
        List<AnnotationCollection>? elements;
        object? builtFor;
        IObjectValueAnnotation Object => owner.Get<IObjectValueAnnotation>()!;

        public IEnumerable<AnnotationCollection> AnnotatedElements
        {
            get
            {
                var list = Object.Value;
                if (elements == null || !ReferenceEquals(list, builtFor))
                {
                    builtFor = list;
                    elements = (list as IEnumerable)?.Cast<object?>().Select(x => Element(owner, x, elementType)).ToList() ?? [];
                }
                return elements.ToArray();
            }
            set
            {
                builtFor = Object.Value;
                elements = value.ToList();
            }
        }

        public IEnumerable Elements
        {
            get => AnnotatedElements.Select(x => x.Get<IObjectValueAnnotation>()!.Value).ToList();
            set => AnnotatedElements = value.Cast<object?>().Select(x => Element(owner, x, elementType)).ToList();
        }

        public AnnotationCollection NewElement()
        {
            var type = TypeData.FromType(elementType);
            return Element(owner, elementType == typeof(string) ? "" : type.CanCreateInstance ? type.CreateInstance() : null, elementType);
        }

        public bool IsFixedSize => Object.Value is IList { IsReadOnly: true } || !type.IsArray && Object.Value is IList { IsFixedSize: true };

        public void Read(object source) => elements = null;

        public void Write(object source)
        {
            if (elements == null || !ReferenceEquals(builtFor, Object.Value)) return;
            var values = elements.Select(x => x.Get<IObjectValueAnnotation>()!.Value).ToArray();
            if (type.IsArray)
            {
                var array = Array.CreateInstance(elementType, values.Length);
                Array.Copy(values, array, values.Length);
                Object.Value = builtFor = array;
                return;
            }
            if (Object.Value == null)
                Object.Value = builtFor = Activator.CreateInstance(type.IsInterface ? typeof(List<>).MakeGenericType(elementType) : type);
            if (Object.Value is IList { IsReadOnly: false, IsFixedSize: false } list)
            {
                list.Clear();
                foreach (var x in values) list.Add(x);
            }
        }
    }

    /// <summary>The members of the current value; rebuilt when the value is replaced or read again.</summary>
    sealed class MembersAnnotation(AnnotationCollection owner, ITypeData declared) : IMembersAnnotation, IOwnedAnnotation
    {
        AnnotationCollection[]? members;
        object? builtFor;

        public IEnumerable<AnnotationCollection> Members
        {
            get
            {
                var value = owner.Get<IObjectValueAnnotation>()!.Value;
                if (members == null || !ReferenceEquals(value, builtFor))
                {
                    builtFor = value;
                    members = MembersOf(value == null ? declared : TypeData.GetTypeData(value)).Select(m => Member(owner, value, m)).ToArray();
                }
                return members;
            }
        }

        public void Read(object source) => members = null;
        public void Write(object source) { }
    }

    sealed class EnabledValueAnnotation(AnnotationCollection owner) : IEnabledValueAnnotation
    {
        AnnotationCollection Find(string name) =>
            owner.Get<IMembersAnnotation>()!.Members.First(m => m.Get<IMemberAnnotation>()?.Member.Name == name);
        public AnnotationCollection IsEnabled => Find(nameof(Enabled<object>.IsEnabled));
        public AnnotationCollection Value => Find(nameof(Enabled<object>.Value));
    }

    sealed class MethodAnnotation(AnnotationCollection owner, MethodInfo method) : IMethodAnnotation
    {
        public void Invoke()
        {
            try { method.Invoke(owner.Source, null); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { ExceptionDispatchInfo.Throw(ex.InnerException); }
        }
    }

    /// <summary>A method shown as a member, so it can be listed and invoked like the properties beside it.</summary>
    sealed class MethodMemberData(MethodInfo method) : IMemberData
    {
        public MethodInfo Method => method;
        public string Name => method.Name;
        public IEnumerable<object> Attributes => method.GetCustomAttributes(true);
        public ITypeData DeclaringType => TypeData.FromType(method.DeclaringType!);
        public ITypeData TypeDescriptor => TypeData.FromType(typeof(Action));
        public bool Writable => false;
        public bool Readable => false;
        public void SetValue(object owner, object? value) => throw new NotSupportedException();
        public object? GetValue(object owner) => throw new NotSupportedException();
    }
}
