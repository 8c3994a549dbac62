/*
 * Checks the Claude Code provider helpers against small JSON samples. It covers reading an
 * AskUserQuestion control request into a question, building allow and deny replies, and
 * summarizing the CLI init message to find plugins whose skills did not show up. It also covers
 * redacting launch diagnostics and matching image media types. Each sample goes through the Json
 * helper, so messages reach the code as CliMessage values that wrap a parsed JsonElement.
 */
using TallaTia.Libs.Providers.ClaudeCode;

namespace TallaTia.Libs.Tests;

public sealed class ClaudeTests
{
    /// <summary>
    /// The request every Claude test starts from. The theory below breaks it one field at a time,
    /// and "note" is an extra input field that the allow reply must carry through unchanged.
    /// </summary>
    private const string Question = """
        {"type":"control_request","request_id":"r1","request":{"subtype":"can_use_tool","tool_name":"AskUserQuestion","tool_use_id":"tu1",
         "input":{"questions":[{"question":"Which color?","header":"Color","multiSelect":true,
           "options":[{"label":"Red","description":"warm"},{"label":"Blue"}]}],"note":"kept"}}}
        """;

    [Fact]
    public void AskUserQuestionControlRequestIsAQuestion()
    {
        Assert.True(ClaudeUserInputRequest.TryFromCliMessage(Json.Message("control_request", Question), out var request));

        // The control request id ("r1") and the tool use id ("tu1") are two separate fields, and
        // both are kept.
        Assert.Equal(("r1", "tu1"), (request!.RequestId, request.ToolUseId));
        var question = Assert.Single(request.Questions);
        Assert.Equal(("Which color?", "Color", true), (question.Question, question.Header, question.MultiSelect));
        // The second option has no description, and the expected record shows it read as an empty
        // string, not null.
        Assert.Equal([new("Red", "warm"), new("Blue", "")], question.Options);
    }

    /// <summary>
    /// Each row swaps one substring of the sample: a tool other than AskUserQuestion, a missing
    /// tool_use_id, an option with no label, and a question with no text. All four must be rejected
    /// outright rather than partly read.
    /// </summary>
    [Theory]
    [InlineData("\"tool_name\":\"AskUserQuestion\"", "\"tool_name\":\"Bash\"")]
    [InlineData("\"tool_use_id\":\"tu1\",", "")]
    [InlineData("{\"label\":\"Blue\"}", "{\"description\":\"no label\"}")]
    [InlineData("\"question\":\"Which color?\",", "")]
    public void OtherControlRequestsAndMalformedQuestionsAreNotQuestions(string original, string replacement)
    {
        var message = Json.Message("control_request", Question.Replace(original, replacement));

        Assert.False(ClaudeUserInputRequest.TryFromCliMessage(message, out _));
    }

    [Fact]
    public void AllowResponseCarriesTheJoinedAnswersAndTheOriginalInput()
    {
        ClaudeUserInputRequest.TryFromCliMessage(Json.Message("control_request", Question), out var request);
        var answers = new Dictionary<string, IReadOnlyList<string>> { ["Which color?"] = ["Red", "Blue"] };

        // The allow reply is wrapped twice: the outer "response" holds request_id plus an inner
        // "response" with the decision. That is why the asserts below descend two levels.
        var allow = ClaudeControlProtocol.BuildAllowResponse(request!.RequestId, request.Input, answers).Content.GetProperty("response");
        var deny = ClaudeControlProtocol.BuildDenyResponse("r2", ClaudeControlProtocol.NoAnswerMessage).Content.GetProperty("response");

        Assert.Equal("r1", allow.GetProperty("request_id").GetString());
        var decision = allow.GetProperty("response");
        Assert.Equal("allow", decision.GetProperty("behavior").GetString());
        // Several answers to one question are joined with ", ", so ["Red", "Blue"] becomes the
        // single string "Red, Blue".
        Assert.Equal("Red, Blue", decision.GetProperty("updatedInput").GetProperty("answers").GetProperty("Which color?").GetString());
        Assert.Equal("kept", decision.GetProperty("updatedInput").GetProperty("note").GetString());
        Assert.Equal("deny", deny.GetProperty("response").GetProperty("behavior").GetString());
        Assert.Equal(ClaudeControlProtocol.NoAnswerMessage, deny.GetProperty("response").GetProperty("message").GetString());
    }

    [Fact]
    public void InitSummaryFindsPluginsWhoseSkillsAreNotExposed()
    {
        // Skills are either "plugin:skill" or bare. Here alpha has two prefixed skills, "solo" has
        // no prefix, and nothing names beta, so beta is the one plugin registered without skills.
        var init = Json.Parse("""
            {"claude_code_version":"2.1.0","skills":["alpha:x","alpha:y","solo"],"tools":["Read","Artifact"],
             "plugins":[{"name":"alpha","source":"local","path":"/p/alpha"},{"name":"beta","path":"/p/beta/"},{"path":"/p/nameless"}]}
            """);

        Assert.True(ClaudeInitSummary.TryParse(init, out var summary));
        // Passed plugin paths are matched against registered paths. "/p/beta" matches the
        // registered "/p/beta/" despite the trailing slash, while "/p/gamma" matches nothing and
        // is reported as passed without registration.
        var unexposed = ClaudeInitSummary.FindUnexposedPlugins(summary, ["/p/alpha", "/p/beta", "/p/gamma"]);

        Assert.Equal("beta", Assert.Single(unexposed.RegisteredWithoutSkills).Name);
        Assert.Equal(["/p/gamma"], unexposed.PassedWithoutRegistration);
        // The 3 skills split into 1 unprefixed, shown as "(none)", and 2 under alpha. Beta's
        // missing source prints as "unknown source", and artifact=True follows from "Artifact"
        // being among the tools.
        Assert.Equal(
            "version=2.1.0 plugins=alpha (local), beta (unknown source) skills=3 skillPrefixes=(none)=1, alpha=2 tools=2 artifact=True",
            summary.Describe());
        // A JSON array is not an init object, so parsing fails instead of yielding an empty
        // summary.
        Assert.False(ClaudeInitSummary.TryParse(Json.Parse("[]"), out _));
    }

    [Fact]
    public void LaunchDiagnosticsNeverShowSecrets()
    {
        var arguments = ClaudeLaunchDiagnostics.DescribeArguments(
            ["--print", "--api-key", "sk-secret", "--model", "opus", "--settings", "{\"token\":\"t\"}", "--verbose"]);
        var environment = ClaudeLaunchDiagnostics.DescribeEnvironment(
            new Dictionary<string, string> { ["ANTHROPIC_API_KEY"] = "sk-secret", ["HOME"] = "/home/a", ["ANTHROPIC_AUTH_TOKEN"] = "" });
        var stdin = ClaudeLaunchDiagnostics.DescribeStdinMessage(Json.Message("control_request", """{"request":{"subtype":"interrupt","prompt":"sk-secret"}}"""));

        // The value after --api-key is dropped entirely, the --settings JSON is replaced by its
        // length ({"token":"t"} is 13 characters), and harmless values such as the model name
        // stay.
        Assert.Equal("--print --api-key --model opus --settings inline-json(13 chars) --verbose", arguments);
        // Other variables print by name only. Three credential names are always reported as
        // present or absent, even when not supplied, and an empty value counts as absent, as
        // ANTHROPIC_AUTH_TOKEN shows.
        Assert.Equal("HOME; ANTHROPIC_AUTH_TOKEN=absent, ANTHROPIC_API_KEY=present, ANTHROPIC_BASE_URL=absent", environment);
        // Only the message type, subtype and byte count are described, so the prompt text inside
        // the request never appears.
        Assert.StartsWith("type=control_request subtype=interrupt bytes=", stdin);
        Assert.DoesNotContain("sk-secret", arguments + environment + stdin);
    }

    [Fact]
    public void ImageMediaTypesAreMatchedIgnoringCase()
    {
        // The media type is compared without regard to case; an unsupported type or null gives
        // false rather than throwing.
        Assert.True(ClaudeImageAttachment.IsSupportedMediaType("IMAGE/PNG"));
        Assert.False(ClaudeImageAttachment.IsSupportedMediaType("image/bmp"));
        Assert.False(ClaudeImageAttachment.IsSupportedMediaType(null));
    }
}
