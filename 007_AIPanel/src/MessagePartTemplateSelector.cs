using System.Windows;
using System.Windows.Controls;

namespace AIPanel;

/// <summary>
/// Selects the proper DataTemplate for a <see cref="MessagePart"/> in the chat bubble's item control.
/// Falls back to the base selection for any other item.
/// </summary>
public class MessagePartTemplateSelector : DataTemplateSelector
{
    /// <summary>DataTemplate for text parts.</summary>
    public DataTemplate TextPartTemplate { get; set; }

    /// <summary>DataTemplate for reasoning parts.</summary>
    public DataTemplate ReasoningPartTemplate { get; set; }

    /// <summary>DataTemplate for a tool call.</summary>
    public DataTemplate ToolCallPartTemplate { get; set; }

    /// <summary>Truncation marker.</summary>
    public DataTemplate TruncationPartTemplate { get; set; }

    /// <summary>
    /// DataTemplate for question-and-answer parts.
    /// </summary>
    public DataTemplate QuestionAnswerPartTemplate { get; set; }

    /// <summary>
    /// Unknown items, null included, fall to the base selector, so WPF uses its default
    /// presentation.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        return item switch
        {
            TextPart => TextPartTemplate,
            ReasoningPart => ReasoningPartTemplate,
            ToolCallPart => ToolCallPartTemplate,
            TruncationPart => TruncationPartTemplate,
            QuestionAnswerPart => QuestionAnswerPartTemplate,
            _ => base.SelectTemplate(item, container)
        };
    }
}
