namespace TallaTia.Libs.Skills.Discovery;

/// <summary>
/// One problem found with a skill; Code is one of <see cref="SkillProblemCodes"/>.
/// </summary>
public sealed record SkillProblem(string Code, string Message);
