/*
 * Turns either one reflected instance method or an annotated class into a ResolvedTool the model
 * can call. On the method path, the tool definition and schema come from the method and its
 * parameters. Its execute closure maps the JSON input object onto parameters by name, ignoring
 * case, and fills ToolCallContext and CancellationToken parameters itself. It then invokes the
 * method by reflection, awaits any returned task and turns the result into content blocks. On the
 * class path, the prototype only supplies the name, description and schema. Each execution,
 * approval check and approval request builds its own instance through the factory and binds
 * arguments with AnnotationArgumentBinder before using it.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

/// <summary>Builds tools from annotated instance methods.</summary>
public static class AnnotatedToolBuilder
{
    /// <summary>Creates a tool from a method on the target instance selected by name.</summary>
    /// <param name="target">Bound instance declaring the method.</param>
    /// <param name="methodName">Method name to expose.</param>
    /// <param name="permissionLevel">Permission required to run the tool.</param>
    /// <param name="advertiseAlways">Advertise without capability routing.</param>
    public static ResolvedTool CreateMethod(
        object target,
        string methodName,
        ToolPermissionLevel permissionLevel = ToolPermissionLevel.None,
        bool advertiseAlways = false)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (string.IsNullOrWhiteSpace(methodName))
            throw new ArgumentException("A method name is required.", nameof(methodName));

        // Collects the instance methods, public or not, that have exactly this name; an overloaded
        // name yields more than one match.
        MethodInfo[] candidates = target.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == methodName)
            .ToArray();
        // Exactly one match is required: zero means not found, and two or more means the caller
        // must choose through the MethodInfo overload.
        if (candidates.Length != 1)
        {
            throw new ArgumentException(
                candidates.Length == 0
                    ? $"Method '{methodName}' was not found."
                    : $"Method '{methodName}' is overloaded; supply its MethodInfo.",
                nameof(methodName));
        }

        return CreateMethod(target, candidates[0], permissionLevel, advertiseAlways);
    }

    /// <summary>Creates a tool from a method on the target instance.</summary>
    /// <param name="target">Bound instance declaring the method.</param>
    /// <param name="method">Method to expose.</param>
    /// <param name="permissionLevel">Permission required to run the tool.</param>
    /// <param name="advertiseAlways">Advertise without capability routing.</param>
    public static ResolvedTool CreateMethod(
        object target,
        MethodInfo method,
        ToolPermissionLevel permissionLevel = ToolPermissionLevel.None,
        bool advertiseAlways = false)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(method);
        // The declaring-type check accepts a method declared on a base type when the target is a
        // derived instance, and rejects a method of an unrelated type before Invoke could fail on
        // it.
        if (method.IsStatic || !method.DeclaringType!.IsInstanceOfType(target))
            throw new ArgumentException("The method must be an instance method on the target.", nameof(method));
        // Checked once when the tool is built, so an unsupported return type fails here rather
        // than on the first call.
        ValidateReturnType(method.ReturnType);

        ParameterInfo[] parameters = method.GetParameters();
        // The execute closure passes a plain positional array and never reads values back, so ref
        // and out parameters are rejected.
        if (parameters.Any(p => p.ParameterType.IsByRef || p.IsOut))
            throw new ArgumentException("Tool methods cannot have ref or out parameters.", nameof(method));
        // Only parameters that are not injected get argument names, and duplicates are compared
        // ignoring case because TryGetProperty matches ignoring case, so "Path" and "path" could
        // never both be reached.
        string[] argumentNames = parameters
            .Where(p => !AnnotationSchemaGenerator.IsInjected(p.ParameterType))
            .Select(GetParameterName)
            .ToArray();
        if (argumentNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != argumentNames.Length)
            throw new ArgumentException("Tool method parameter names must be unique.", nameof(method));

        DisplayAttribute? display = method.GetCustomAttribute<DisplayAttribute>();
        ToolDefinition definition = new(
            ToolReflection.GetName(display, method.Name),
            display?.Description ?? string.Empty,
            AnnotationSchemaGenerator.Generate(method));
        // These options are created once per tool and captured by the closure. Case-insensitive
        // matching also applies to nested object arguments, and the enum converter accepts enum
        // names given as strings.
        JsonSerializerOptions jsonOptions = new() { PropertyNameCaseInsensitive = true };
        jsonOptions.Converters.Add(new JsonStringEnumConverter());

        async Task<IReadOnlyList<ContentBlock>> execute(ToolCallContext context, CancellationToken ct)
        {
            // A non-object input becomes an error block for the model instead of an exception.
            if (context.Input.ValueKind != JsonValueKind.Object)
                return [new ContentBlock.Text("Error: tool arguments must be a JSON object")];

            // Slots are filled by parameter.Position, so argument order follows the signature
            // whatever mix of injected and JSON-bound parameters it has.
            object?[] invokeArguments = new object?[parameters.Length];
            foreach (ParameterInfo parameter in parameters)
            {
                // These two parameter types are always supplied by the runtime and never read from
                // the input.
                if (parameter.ParameterType == typeof(ToolCallContext))
                {
                    invokeArguments[parameter.Position] = context;
                    continue;
                }
                if (parameter.ParameterType == typeof(CancellationToken))
                {
                    invokeArguments[parameter.Position] = ct;
                    continue;
                }

                string name = GetParameterName(parameter);
                bool required = AnnotationSchemaGenerator.IsRequired(parameter);
                if (TryGetProperty(context.Input, name, out JsonElement value))
                {
                    // An explicit JSON null for a required parameter counts as missing. For an
                    // optional parameter, null goes to Deserialize, which gives null for reference
                    // and nullable types.
                    if (value.ValueKind == JsonValueKind.Null && required)
                        return [new ContentBlock.Text($"Error: {name} is required.")];
                    try
                    {
                        invokeArguments[parameter.Position] = JsonSerializer.Deserialize(
                            value, parameter.ParameterType, jsonOptions);
                    }
                    catch (Exception ex)
                    {
                        // Conversion failures, such as a string given for an int, become error
                        // text naming the argument instead of escaping.
                        return [new ContentBlock.Text($"Error: invalid value for '{name}': {ToolError.Describe(ex)}")];
                    }
                    continue;
                }
                // For an absent argument: a required one is an error; otherwise the declared
                // default is used, or the zero value of a value type (0 for int), or the null
                // already in the array.
                if (required)
                    return [new ContentBlock.Text($"Error: {name} is required.")];

                if (parameter.HasDefaultValue)
                    invokeArguments[parameter.Position] = parameter.DefaultValue;
                else if (parameter.ParameterType.IsValueType)
                    invokeArguments[parameter.Position] = Activator.CreateInstance(parameter.ParameterType);
            }

            object? result;
            try
            {
                // Reflection wraps exceptions thrown by the method in TargetInvocationException;
                // rethrowing the inner one lets callers see the method's own exception type.
                result = method.Invoke(target, invokeArguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException ?? ex;
            }
            // WaitAsync stops waiting when ct is cancelled and throws. Result is read through
            // reflection because the task's type argument is not known statically. The declared
            // return type is checked rather than the runtime task type, so a plain Task method
            // yields null even if its runtime task is generic.
            if (result is Task task)
            {
                await task.WaitAsync(ct);
                result = method.ReturnType.IsGenericType
                    ? task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task)
                    : null;
            }
            // A string becomes one text block and a list is returned as is. Null, which covers
            // void, Task and null returns, becomes one empty text block. The last arm covers any
            // other runtime value.
            return result switch
            {
                string text => [new ContentBlock.Text(text)],
                IReadOnlyList<ContentBlock> blocks => blocks,
                null => [new ContentBlock.Text(string.Empty)],
                _ => throw new InvalidOperationException(
                    $"Method '{method.Name}' returned an unsupported result.")
            };
        }

        // IsContextFree is true when either the method or the target type carries
        // ContextFreeAttribute. For ResourcePathArgument, the method's attribute wins over the
        // type's.
        ResolvedTool tool = new(
            definition,
            execute,
            permissionLevel,
            TypeData.GetTypeData(target),
            advertiseAlways: advertiseAlways)
        {
            IsContextFree = method.GetCustomAttribute<ContextFreeAttribute>() != null ||
                TypeData.GetTypeData(target).GetAttribute<ContextFreeAttribute>() != null,
            ResourcePathArgument = (method.GetCustomAttribute<ContextFreeAttribute>() ??
                TypeData.GetTypeData(target).GetAttribute<ContextFreeAttribute>())?.ResourcePathArgument
        };
        tool.Order = display?.Order ?? -10000;
        return tool;
    }

    /// <summary>
    /// A non-empty Display name wins; otherwise the reflected parameter name is used.
    /// </summary>
    static string GetParameterName(ParameterInfo parameter)
    {
        DisplayAttribute? display = parameter.GetCustomAttribute<DisplayAttribute>();
        return string.IsNullOrEmpty(display?.Name) ? parameter.Name! : display.Name;
    }

    /// <summary>
    /// A linear scan that ignores case; if the input has both "path" and "Path", the first one
    /// enumerated is used.
    /// </summary>
    static bool TryGetProperty(JsonElement input, string name, out JsonElement value)
    {
        foreach (JsonProperty property in input.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Recursive check: Task&lt;string&gt; passes by validating string, while Task&lt;int&gt;
    /// fails. Any type assignable to IReadOnlyList&lt;ContentBlock&gt;, such as
    /// List&lt;ContentBlock&gt; or ContentBlock[], is accepted.
    /// </summary>
    static void ValidateReturnType(Type type)
    {
        if (type == typeof(void) ||
            type == typeof(Task) ||
            type == typeof(string) ||
            typeof(IReadOnlyList<ContentBlock>).IsAssignableFrom(type))
        {
            return;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            ValidateReturnType(type.GetGenericArguments()[0]);
            return;
        }
        throw new ArgumentException(
            "Tool methods must return void, Task, string, Task<string>, IReadOnlyList<ContentBlock>, or Task<IReadOnlyList<ContentBlock>>.");
    }

    /// <summary>
    /// Creates a tool from an annotated instance prototype. Arguments are bound before
    /// permission decisions, and each execution operates on a fresh instance.
    /// </summary>
    public static ResolvedTool Create<T>(
        T prototype,
        Func<T> factory,
        Func<T, ToolCallContext, CancellationToken, Task<string>> execute,
        ToolPermissionLevel permissionLevel = ToolPermissionLevel.None,
        Func<T, ToolCallContext, bool>? requiresApproval = null,
        Func<T, ToolCallContext, ToolPermissionRequest?>? getApprovalRequest = null,
        bool advertiseAlways = false)
        where T : class
    {
        // Wraps the string result in a single text block and delegates everything else to
        // CreateStructured.
        return CreateStructured(prototype, factory,
            async (T tool, ToolCallContext context, CancellationToken ct) =>
                [new ContentBlock.Text(await execute(tool, context, ct))],
            permissionLevel, requiresApproval, getApprovalRequest, advertiseAlways);
    }

    /// <summary>Structured overload returning one or more ordered <see cref="ContentBlock"/>s.</summary>
    public static ResolvedTool CreateStructured<T>(
        T prototype,
        Func<T> factory,
        Func<T, ToolCallContext, CancellationToken, Task<IReadOnlyList<ContentBlock>>> execute,
        ToolPermissionLevel permissionLevel = ToolPermissionLevel.None,
        Func<T, ToolCallContext, bool>? requiresApproval = null,
        Func<T, ToolCallContext, ToolPermissionRequest?>? getApprovalRequest = null,
        bool advertiseAlways = false)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(prototype);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(execute);

        // If creating or binding an instance fails, the model gets the error text and the caller's
        // execute delegate is not run.
        async Task<IReadOnlyList<ContentBlock>> guardedExecute(
            ToolCallContext context, CancellationToken ct)
        {
            (T? instance, string? error) = InstanceFor(context);
            return instance is null
                ? [new ContentBlock.Text(error!)]
                : await execute(instance, context, ct);
        }

        // Registered only when requiresApproval was supplied, which backs the null-forgiving call.
        // A call whose arguments fail to bind asks for no approval.
        bool declaredApproval(ToolCallContext context)
        {
            (T? instance, _) = InstanceFor(context);
            return instance is not null && requiresApproval!(instance, context);
        }

        ToolPermissionRequest? declaredRequest(ToolCallContext context)
        {
            (T? instance, _) = InstanceFor(context);
            // When binding fails, a generic request named "execute_" plus the tool name, at the
            // tool's permission level, is returned so that a permission decision can still be
            // made.
            return instance is null
                ? ToolPermissionRequest.ForTool("execute_" + context.ToolName, context.ToolName, permissionLevel)
                : getApprovalRequest!(instance, context);
        }

        (T? Instance, string? Error) InstanceFor(ToolCallContext context)
        {
            // Each call builds a new instance, so the approval check, the approval request and the
            // execution each bind their own object and share no state with the prototype or with
            // each other.
            T instance;
            try
            {
                instance = factory();
            }
            catch (Exception ex)
            {
                return (null, "Error: could not create tool: " + ToolError.Describe(ex));
            }
            JsonElement arguments = context.Input;
            // A normalizer may rewrite the raw input before binding; if it throws, the exception
            // is discarded and the original input is bound.
            if (instance is IRawArgumentNormalizer normalizer)
            {
                try { arguments = normalizer.Normalize(arguments); }
                catch { }
            }
            // Bind returns null on success, or an error string that is passed on to the caller.
            string? bindError = AnnotationArgumentBinder.Bind(instance, arguments);
            return bindError is null ? (instance, null) : (null, bindError);
        }

        // Name, description, schema and Order are read from the prototype only; the prototype
        // itself is never executed.
        ITypeData data = TypeData.GetTypeData(prototype);
        ResolvedTool tool = new(
            new ToolDefinition(
                ToolReflection.GetName(data),
                ToolReflection.GetDescription(data),
                AnnotationSchemaGenerator.Generate(prototype)),
            guardedExecute,
            permissionLevel,
            data,
            requiresApproval == null ? null : declaredApproval,
            getApprovalRequest == null ? null : declaredRequest,
            advertiseAlways);
        tool.Order = data.GetDisplayAttribute().Order;
        return tool;
    }
}
