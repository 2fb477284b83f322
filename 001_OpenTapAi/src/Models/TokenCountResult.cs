/*
 * Holds an input token count, with IsEstimate false unless set.
 */
namespace OpenTap.Ai.Models;

public record TokenCountResult(int InputTokens, bool IsEstimate = false);
