/*
 * A skill's name, description and location, held as one immutable record.
 */
namespace OpenTap.Ai.Skills;

public record SkillInfo(string Name, string Description, string Location);
