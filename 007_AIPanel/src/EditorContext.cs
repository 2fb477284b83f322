/*
 * Turns the editor's current state into a plain-text preamble for a chat message. Build reads the
 * open plan from the dock context and writes its name and path. It then lists the selected steps
 * with their readable, visible property values. Last, it appends the whole plan, saved to XML,
 * inside a fenced block. A property whose getter throws, or a failed save, only drops that piece,
 * so the text is always built even when parts cannot be read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Keysight.OpenTap.Wpf;
using OpenTap;

namespace AIPanel
{
    /// <summary>
    /// Describes the current state of the editor (open test plan and selected steps)
    /// as context for the user's message.
    /// </summary>
    public sealed class EditorContext
    {
        /// <summary>
        /// The plan is read from here on every Build call, so a plan swapped into the dock after
        /// construction is still picked up.
        /// </summary>
        readonly ITapDockContext _context;

        public EditorContext(ITapDockContext context)
        {
            _context = context;
        }

        public string Build()
        {
            TestPlan plan = _context?.Plan;
            // With no context or no open plan the result is an empty string, so the caller gets no
            // preamble at all.
            if (plan == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("The following describes the current state of the OpenTAP editor the user is working in. ");
            sb.Append("Use it as context for the user's message.\n\n");
            // A plan with an empty name is shown as "(unsaved)"; the path, when set, follows in
            // parentheses.
            sb.Append("Test plan: ").Append(string.IsNullOrEmpty(plan.Name) ? "(unsaved)" : plan.Name);
            if (!string.IsNullOrEmpty(plan.Path))
            {
                sb.Append(" (").Append(plan.Path).Append(')');
            }

            sb.Append('\n');

            IReadOnlyList<ITestStep> selected = GetSelectedSteps();
            if (selected.Count == 0)
            {
                sb.Append("Selected steps: none\n");
            }
            else
            {
                sb.Append("Selected steps (").Append(selected.Count).Append("):\n");
                foreach (ITestStep step in selected)
                {
                    AppendStep(sb, step);
                }
            }

            // Include the complete serialized plan so the assistant sees the same XML the OpenTAP
            // editor would save.
            string planXml = TrySavePlanXml(plan);
            if (!string.IsNullOrEmpty(planXml))
            {
                sb.Append("\nFull test plan (XML):\n");
                sb.Append("```xml\n");
                sb.Append(planXml);
                // Ends the XML with a newline so the closing fence starts on its own line, e.g.
                // XML ending in "</TestPlan>" gets a newline before the ``` marker.
                if (planXml[planXml.Length - 1] != '\n')
                {
                    sb.Append('\n');
                }

                sb.Append("```");
            }

            return sb.ToString();
        }

        IReadOnlyList<ITestStep> GetSelectedSteps()
        {
            // The selection is only available through ITapDockContext2; other contexts, or a null
            // selection, report no selected steps, and selected items that are not test steps are
            // dropped.
            if (_context is ITapDockContext2 context2 && context2.SelectedItems != null)
            {
                return context2.SelectedItems.OfType<ITestStep>().ToList();
            }

            return Array.Empty<ITestStep>();
        }

        static void AppendStep(StringBuilder sb, ITestStep step)
        {
            ITypeData type = TypeData.GetTypeData(step);
            // The label falls back from the display name to the type name, then to "unknown".
            sb.Append("- ").Append(step.Name).Append(" [")
                .Append(type?.GetDisplayAttribute()?.Name ?? type?.Name ?? "unknown").Append("]\n");

            IEnumerable<IMemberData> members = type?.GetMembers() ?? Enumerable.Empty<IMemberData>();
            foreach (IMemberData member in members)
            {
                // Skips members that cannot be read, are excluded from XML, or are marked not
                // browsable.
                if (!member.Readable || member.HasAttribute<System.Xml.Serialization.XmlIgnoreAttribute>())
                {
                    continue;
                }

                BrowsableAttribute browsable = member.GetAttribute<BrowsableAttribute>();
                if (browsable != null && !browsable.Browsable)
                {
                    continue;
                }

                string value;
                // A getter that throws only drops that one property line.
                try
                {
                    value = FormatValue(member.GetValue(step));
                }
                catch
                {
                    continue;
                }

                string name = member.GetDisplayAttribute()?.Name ?? member.Name;
                sb.Append("    ").Append(name).Append(": ").Append(value).Append('\n');
            }
        }

        static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "(null)";
                // Strings are matched before IEnumerable because a string is itself enumerable and
                // would otherwise print as a list of characters.
                case string s:
                    return s;
                case ITestStep step:
                    return step.Name;
                case System.Collections.IEnumerable enumerable:
                    // At most 20 items are shown, e.g. a 25-element list prints its first 20 with
                    // no marker for the rest; null items print as "(null)".
                    return "[" + string.Join(", ", enumerable.Cast<object>().Take(20).Select(o => o?.ToString() ?? "(null)")) + "]";
                default:
                    return value.ToString();
            }
        }

        static string TrySavePlanXml(TestPlan plan)
        {
            // Any save failure returns null, which makes Build leave out the XML block.
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    plan.Save(ms);
                    return new UTF8Encoding(false).GetString(ms.ToArray());
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
