/*
 * Lets the agent change the running WPF UI. ExecuteAsync normalises the operation, then, on the
 * dispatcher thread through VisualTreeAccess.OnUi, resolves ElementId with VisualTreeRegistry and
 * routes to SetProperty or Invoke. SetProperty finds a public property by reflection, checks it
 * against a small set of settable types, converts the text Value with TryConvert, and reports
 * readings taken before and after. Invoke runs a named ICommand property or a button's Command, or
 * else falls back to the button's automation peer. Every outcome is a string: JSON on success,
 * text starting with "Error:" otherwise, and thrown exceptions are turned into that form too.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Models;

namespace AIPanel
{
    /// <summary>
    /// Changes the UI of the running GUI: sets a property on, or invokes, an element from the
    /// last <c>inspect_visual_tree</c>, within the GUI process whose access this is meant to
    /// drive. Deliberately limited to simple values (text, numbers, booleans, enums and brushes
    /// by colour name), so it does not edit arbitrary object graphs.
    /// </summary>
    [Display("set_visual_element",
             "Change the running editor's WPF UI. operation='set' assigns a property on an " +
             "element (simple types only: string, number, bool, enum such as Visibility, and " +
             "brushes by colour name). operation='invoke' triggers a control's action (a Button's " +
             "Click/Command, or an ICommand property). Get element ids from inspect_visual_tree " +
             "first. Use this to test UI states or drive the editor.")]
    public class SetVisualElementTool : ITextTool
    {
        [Display("operation", "One of: set, invoke.")]
        public string Operation { get; set; }

        [Display("elementId", "Element id from inspect_visual_tree.")]
        public string ElementId { get; set; }

        /// <summary>
        /// Looked up case-insensitively on the element's runtime type; for invoke, leaving it empty
        /// means the element must be a button.
        /// </summary>
        [Display("property",
            "For 'set': the property name, e.g. Visibility, Text, IsEnabled, Width, Background. " +
            "For 'invoke': optional ICommand property name; omit it to click a button.")]
        public string Property { get; set; }

        /// <summary>
        /// Trimmed before conversion; an empty value is accepted only for string properties.
        /// </summary>
        [Display("value", "For 'set': the new value as text, e.g. 'Collapsed', 'true', '42', 'Red'.")]
        public string Value { get; set; }

        // Not in read-only mode.
        public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.High;

        /// <summary>
        /// Offered only where the context yields an editor host, though ExecuteAsync does not use
        /// that host itself.
        /// </summary>
        public bool IsAvailable(IterationContext context) => ContextHelper.GetEditorHost(context) != null;

        public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
        {
            // Cancellation is checked only here; once the work reaches the UI thread it runs to
            // completion.
            ct.ThrowIfCancellationRequested();
            // Null becomes empty and case is folded, so " SET " selects set; the unknown-operation
            // message below still echoes the raw Operation.
            string operation = (Operation ?? string.Empty).Trim().ToLowerInvariant();
            if (operation.Length == 0)
                return Task.FromResult("Error: provide an operation: set or invoke.");

            try
            {
                // OnUi runs the lambda synchronously, through the dispatcher when called from
                // another thread, so Task.FromResult wraps a finished result; exceptions from the
                // lambda end in the catch below.
                return Task.FromResult(VisualTreeAccess.OnUi(() =>
                {
                    // Checked inside the lambda because OnUi runs it directly on the calling
                    // thread when there is no application.
                    if (VisualTreeAccess.NoApplication)
                        return "Error: there is no running WPF application to inspect.";

                    // A null here covers an empty id, an id never handed out, and an element that
                    // has since been collected.
                    var element = VisualTreeRegistry.Resolve(ElementId);
                    if (element is null)
                        return VisualTreeRegistry.StaleIdError(ElementId);

                    return operation switch
                    {
                        "set" => SetProperty(element),
                        "invoke" => Invoke(element),
                        _ => "Error: unknown operation '" + Operation + "'. Use set or invoke."
                    };
                }));
            }
            catch (Exception ex)
            {
                // Failures become a tool result string instead of propagating to the caller.
                return Task.FromResult("Error: updating the visual tree failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run as name, writability, type, then conversion, so the element is untouched
        /// unless every one passes.
        /// </summary>
        private string SetProperty(DependencyObject element)
        {
            if (string.IsNullOrWhiteSpace(Property))
                return "Error: 'set' requires a property name.";

            string name = Property.Trim();
            // IgnoreCase lets "visibility" find Visibility; if more than one property matches,
            // GetProperty throws and the outer catch reports it.
            PropertyInfo property = element.GetType().GetProperty(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null)
                return $"Error: '{element.GetType().Name}' has no public property '{name}'.";
            if (!property.CanWrite)
                return $"Error: '{element.GetType().Name}.{property.Name}' is read-only.";
            // Judged on the declared type, so a Brush-typed property such as Background qualifies
            // while an object-typed one does not.
            if (!IsSettableType(property.PropertyType))
            {
                return $"Error: '{property.Name}' is of type '{property.PropertyType.Name}', which " +
                    "this tool does not set. Only strings, numbers, booleans, enums and brushes are " +
                    "supported.";
            }

            if (!TryConvert(Value, property.PropertyType, out object converted, out string error))
                return $"Error: cannot convert '{Value}' to {property.PropertyType.Name}: {error}";

            // Read captures text via ToString, so a brush set from "Red" reads back as
            // "#FFFF0000".
            string before = Read(element, property);
            try
            {
                property.SetValue(element, converted);
            }
            catch (Exception ex)
            {
                // PropertyInfo.SetValue wraps a setter's exception in TargetInvocationException;
                // the inner message is the one that explains the failure.
                string reason = ex is System.Reflection.TargetInvocationException tie
                    ? tie.InnerException?.Message ?? ex.Message
                    : ex.Message;
                return "Error: setting '" + property.Name + "' failed: " + reason;
            }
            string after = Read(element, property);

            // changed is true when the new reading matches the requested text ignoring case, or
            // differs from the old reading: setting Background to "Red" from "#FF000000" gives
            // after "#FFFF0000", failing the first test but passing the second.
            return JsonSerializer.Serialize(new
            {
                elementId = VisualTreeRegistry.GetId(element),
                element = element.GetType().Name,
                property = property.Name,
                before,
                after,
                changed = string.Equals(after, Value?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                          !string.Equals(before, after, StringComparison.Ordinal)
            });
        }

        private static bool IsSettableType(Type type)
        {
            // Nullable types are judged by their underlying type, so int? counts as int.
            Type value = Nullable.GetUnderlyingType(type) ?? type;
            return value == typeof(string) || value == typeof(bool) || value == typeof(int) ||
                   value == typeof(double) || value == typeof(float) || value == typeof(decimal) ||
                   value.IsEnum || value == typeof(Thickness) || typeof(Brush).IsAssignableFrom(value);
        }

        /// <summary>
        /// Picks a conversion by target type, trying string, enum, brush and Thickness before
        /// Convert.ChangeType for the remaining whitelisted primitives; any exception becomes false
        /// with a message instead of escaping.
        /// </summary>
        private static bool TryConvert(string raw, Type type, out object value, out string error)
        {
            value = null;
            error = null;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            string text = raw?.Trim();
            // Whitespace-only input counts as empty: it clears a string property and is refused
            // for every other type.
            if (string.IsNullOrEmpty(text))
            {
                if (target == typeof(string))
                {
                    value = string.Empty;
                    return true;
                }
                error = "no value was provided";
                return false;
            }

            try
            {
                if (target == typeof(string))
                {
                    value = text;
                    return true;
                }
                if (target.IsEnum)
                {
                    // Case-insensitive, so "collapsed" yields Visibility.Collapsed; Enum.Parse
                    // also accepts a numeric string.
                    value = Enum.Parse(target, text, ignoreCase: true);
                    return true;
                }
                if (typeof(Brush).IsAssignableFrom(target))
                {
                    // BrushConverter accepts colour names such as "Red" and hex forms such as
                    // "#FF0000".
                    var converter = new BrushConverter();
                    value = converter.ConvertFromString(text);
                    return value != null;
                }
                if (target == typeof(Thickness))
                {
                    // Comma-separated numbers in invariant culture: "4" gives 4 on all sides,
                    // "4,8" gives left and right 4 with top and bottom 8, "1,2,3,4" maps to left,
                    // top, right, bottom; three numbers throw and are reported as a conversion
                    // error.
                    double[] parts = text.Split(',').Select(part =>
                        double.Parse(part.Trim(), CultureInfo.InvariantCulture)).ToArray();
                    value = parts.Length switch
                    {
                        1 => new Thickness(parts[0]),
                        2 => new Thickness(parts[0], parts[1], parts[0], parts[1]),
                        4 => new Thickness(parts[0], parts[1], parts[2], parts[3]),
                        _ => throw new FormatException("expected 1, 2 or 4 numbers")
                    };
                    return true;
                }
                // Covers bool, int, double, float and decimal in invariant culture, so "1.5"
                // parses for a double but throws for an int.
                value = Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex)
            {
                // Name the valid values for an enum, so the caller can retry with a real one.
                if (target.IsEnum)
                    error = ex.Message + " Valid values: " + string.Join(", ", Enum.GetNames(target));
                else
                    error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null when the getter throws or yields null, so a failing read shows as null in
        /// the JSON instead of aborting the set.
        /// </summary>
        private static string Read(object element, PropertyInfo property)
        {
            try
            {
                return property.GetValue(element)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A named property takes priority; without one, only a ButtonBase can be invoked.
        /// </summary>
        private string Invoke(DependencyObject element)
        {
            if (!string.IsNullOrWhiteSpace(Property))
            {
                string name = Property.Trim();
                PropertyInfo property = element.GetType().GetProperty(name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property is null)
                    return $"Error: '{element.GetType().Name}' has no public property '{name}'.";
                // The getter runs here; a null value fails the pattern match and is reported as
                // not an ICommand.
                if (!(property.GetValue(element) is ICommand command))
                    return "Error: '" + name + "' is not an ICommand.";
                // A named command executes with a null parameter.
                return Execute(element, command, name);
            }

            if (element is ButtonBase button)
            {
                // A bound Command runs with the button's CommandParameter, the parameter the
                // button itself passes when clicked.
                if (button.Command != null)
                    return Execute(element, button.Command, "Command", button.CommandParameter);

                // No WPF command form: simulate the button's own invoke through automation.
                var peer = UIElementAutomationPeer.CreatePeerForElement(button);
                // When the peer offers the Invoke pattern, it asks the button to perform its
                // click.
                if (peer?.GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)
                    is System.Windows.Automation.Provider.IInvokeProvider invoke)
                {
                    invoke.Invoke();
                    return JsonSerializer.Serialize(new { elementId = VisualTreeRegistry.GetId(element),
                        element = element.GetType().Name, source = "Click" });
                }
                // Toggle buttons such as CheckBox expose Toggle instead of Invoke, so this flips
                // their state.
                if (peer?.GetPattern(System.Windows.Automation.Peers.PatternInterface.Toggle)
                    is System.Windows.Automation.Provider.IToggleProvider toggle)
                {
                    toggle.Toggle();
                    return JsonSerializer.Serialize(new { elementId = VisualTreeRegistry.GetId(element),
                        element = element.GetType().Name, source = "Toggle" });
                }
                return "Error: the button could not be invoked on this platform.";
            }

            return "Error: '" + element.GetType().Name + "' is not a button; name an ICommand " +
                   "property to invoke instead.";
        }

        private static string Execute(DependencyObject element, ICommand command, string source,
            object parameter = null)
        {
            // A command whose CanExecute is false is reported and never executed.
            if (!command.CanExecute(parameter))
                return "Error: '" + source + "' cannot execute right now (CanExecute returned false).";

            command.Execute(parameter);
            // source names the command property, or "Command" for a button's bound command.
            return JsonSerializer.Serialize(new
            {
                elementId = VisualTreeRegistry.GetId(element),
                element = element.GetType().Name,
                source
            });
        }
    }
}
