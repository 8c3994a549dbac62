using System.Text.Json;
using TallaTia.Libs.Core.Discovery;
using TallaTia.Libs.Core.Process;
using TallaTia.Libs.Core.Transport;
using TallaTia.Libs.Providers.ClaudeCode;
using TallaTia.Libs.Providers.Copilot;
using TallaTia.Libs.Providers.Omp;
using TallaTia.Libs.Providers.OpenCode;
using TallaTia.Libs.Providers.Pi;
using TallaTia.Libs.Providers.Reasonix;
using TallaTia.Libs.Skills.Discovery;

// A host's use of the library: `skills <folder>`, `discover <executable name>` or
// `question <claude|copilot|omp|pi|opencode|reasonix> <file with one message as JSON>`.
if (args is ["skills", var folder])
{
    // A failed scan exits with 1 and prints the failure instead of any skills.
    var result = await new SkillFolderScanner().ScanAsync(folder);
    if (!result.Succeeded)
    {
        Console.WriteLine($"scan failed: {result.Failure}");
        return 1;
    }

    foreach (var skill in result.Skills)
    {
        Console.WriteLine($"{skill.Slug}: name={skill.Name ?? "-"} description={skill.Description ?? "-"} loadable={skill.IsLoadable}");
        foreach (var problem in skill.Problems)
        {
            Console.WriteLine($"  {problem.Code}: {problem.Message}");
        }
    }

    // A truncated scan prints only the "(truncated)" marker and no folder count.
    Console.WriteLine(result.Truncated ? "(truncated)" : $"{result.Skills.Count} skill folder(s)");
    return 0;
}

if (args is ["discover", var name])
{
    // The executable name is both the display name and the only candidate, and its version is
    // probed with "--version".
    var descriptor = new CliInstallDescriptor(name, [name]) { VersionArgumentSets = [["--version"]] };
    var found = await new CliDiscoveryService(new CliExecutableResolver(), new CliProcessManager()).DiscoverAsync(descriptor);
    Console.WriteLine(found.IsFound
        ? $"{found.ResolvedPath} source={found.Source} install={found.InstallKind} version={found.Version ?? "-"} failure={found.VersionFailure}"
        : $"not found: {found.NotFoundReason} (probed {found.ProbedLocations.Count} locations)");
    foreach (var shadowed in found.ShadowedInstalls)
    {
        Console.WriteLine($"  shadowed: {shadowed.Path} source={shadowed.Source} failure={shadowed.VersionFailure}");
    }

    // Exit codes are 0 for success and 1 for a run that found or recognised nothing. The usage
    // error at the bottom returns 2.
    return found.IsFound ? 0 : 1;
}

if (args is ["question", var agent, var file])
{
    // The document is never disposed, so the root element stays valid for the Message closure
    // below.
    var content = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
    // The message keeps its own "type" when it has one, else it gets the agent's question type.
    CliMessage Message(string questionType) => new(
        content.ValueKind == JsonValueKind.Object && content.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
            ? type.GetString()!
            : questionType,
        content);
    // Copilot and Reasonix carry a single question, so each is wrapped in a one-element list. The
    // others map every option to its label. An unknown agent throws instead of falling through to
    // the usage exit code 2.
    IEnumerable<(string Question, IEnumerable<string> Options)>? questions = agent switch
    {
        "claude" => ClaudeUserInputRequest.TryFromCliMessage(Message(ClaudeUserInputRequest.MessageType), out var claude)
            ? claude!.Questions.Select(question => (question.Question, question.Options.Select(option => option.Label))) : null,
        "copilot" => CopilotUserInputRequest.TryFromCliMessage(Message(CopilotUserInputRequest.MessageType), out var copilot)
            ? [(copilot!.Question, copilot.Choices)] : null,
        "omp" => OmpUserInputRequest.TryFromCliMessage(Message(OmpUserInputRequest.MessageType), out var omp)
            ? omp!.Questions.Select(question => (question.Question, question.Options.Select(option => option.Label))) : null,
        "pi" => PiUserInputRequest.TryFromCliMessage(Message(PiUserInputRequest.MessageType), out var pi)
            ? pi!.Questions.Select(question => (question.Question, question.Options.Select(option => option.Label))) : null,
        "opencode" => OpenCodeUserInputRequest.TryFromCliMessage(Message(OpenCodeUserInputRequest.MessageType), out var openCode)
            ? openCode!.Questions.Select(question => (question.Question, question.Options.Select(option => option.Label))) : null,
        "reasonix" => ReasonixUserInputRequest.TryFromCliMessage(Message(ReasonixUserInputRequest.MessageType), out var reasonix)
            ? [(reasonix!.Question.Question, reasonix.Question.Options.Select(option => option.Label))] : null,
        _ => throw new ArgumentException($"unknown agent '{agent}'"),
    };
    // Null means the file did not parse as a question for the chosen agent.
    if (questions is null)
    {
        Console.WriteLine("not a question");
        return 1;
    }

    foreach (var (question, options) in questions)
    {
        Console.WriteLine($"{question} [{string.Join(" | ", options)}]");
    }

    return 0;
}

// This is reached only when no argument pattern matched.
Console.WriteLine("usage: skills <folder> | discover <executable name> | question <agent> <file>");
return 2;
