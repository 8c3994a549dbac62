/*
 * Tests Reasonix questions that arrive as ACP permission requests. The question and option labels
 * come from the tool call's rawInput, and each answer is sent back by choosing a permission option
 * whose id is "<question id>:<number>", with "<question id>:cancel" as the decline.
 * ReasonixPendingQuestions is checked as the layer that passes such a request to a handler and
 * declines on timeout or when it cannot answer.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TallaTia.Libs.Core.Acp;
using TallaTia.Libs.Providers.Reasonix;

namespace TallaTia.Libs.Tests;

public sealed class ReasonixTests
{
    /// <summary>
    /// The tool call id "ask-7-q2" carries question id q2. Options q2:1 and q2:2 line up with the
    /// two rawInput options, while q2:0 and q2:cancel are extras.
    /// </summary>
    private const string Parameters = """
        {"sessionId":"s","toolCall":{"toolCallId":"ask-7-q2","title":"Title question","content":[{"type":"content","content":{"type":"text","text":"Header"}}],
          "rawInput":{"question":"Which?","multi":false,"options":[{"label":"Alpha","description":"first"},{"label":""}]}},
         "options":[{"optionId":"q2:1","name":"A"},{"optionId":"q2:2","name":"B"},{"optionId":"q2:0","name":"zero"},{"optionId":"q2:cancel","name":"Cancel"}]}
        """;

    [Fact]
    public void PermissionRequestCarryingAQuestionIsRead()
    {
        Assert.True(ReasonixUserInputRequest.TryFromCliMessage(Json.Message("question.request", $$"""{"params":{{Parameters}}}"""), out var request));

        Assert.Equal("ask-7-q2", request!.RequestId);
        Assert.Equal(("q2", "Which?", "Header", false), (request.Question.Id, request.Question.Question, request.Question.Header, request.Question.MultiSelect));
        // The second rawInput option has an empty label, and the expected "B" is the name of
        // option q2:2. Neither q2:0 nor the cancel option is offered as an answer.
        Assert.Equal([new("Alpha", "first"), new("B", "")], request.Question.Options);
    }

    [Theory]
    [InlineData("\"ask-7-q2\"", "\"tool-7\"")]
    [InlineData("\"q2:2\"", "\"allow\"")]
    [InlineData("\"q2:1\"", "\"q3:1\"")]
    public void RequestsThatAreNotQuestionsAreRejected(string original, string replacement)
    {
        var permission = AcpPermissionRequest.FromParameters(Json.Parse(Parameters.Replace(original, replacement)));

        Assert.False(ReasonixUserInputRequest.TryParse(permission, out _));
    }

    [Fact]
    public void AQuestionWithoutNumberedOptionsIsDeclinedWithItsCancelOption()
    {
        var permission = AcpPermissionRequest.FromParameters(Json.Parse("""
            {"toolCall":{"toolCallId":"ask-1-q4","title":"Which?"},"options":[{"optionId":"q4:cancel","name":"Cancel"}]}
            """));
        var withoutCancel = AcpPermissionRequest.FromParameters(Json.Parse("""{"toolCall":{"toolCallId":"ask-1-q4"},"options":[]}"""));

        // The ask-style id alone marks this as a question, yet it cannot be parsed without
        // numbered options. A decline picks the cancel option, and with none offered it falls back
        // to a cancelled outcome.
        Assert.True(ReasonixUserInputRequest.IsQuestionRequest(permission));
        Assert.False(ReasonixUserInputRequest.TryParse(permission, out _));
        Assert.Equal("q4:cancel", ReasonixUserInputRequest.CreateDecline(permission).SelectedOptionId);
        Assert.True(ReasonixUserInputRequest.CreateDecline(withoutCancel).IsCancelled);
    }

    [Theory]
    [InlineData(new[] { "Alpha" }, "q2:1")]
    [InlineData(new[] { "Alpha", "B" }, "q2:cancel")]
    [InlineData(new[] { "Gamma" }, "q2:cancel")]
    public void AnAnswerSelectsExactlyOneOfferedOptionOrDeclines(string[] labels, string optionId)
    {
        ReasonixUserInputRequest.TryParse(AcpPermissionRequest.FromParameters(Json.Parse(Parameters)), out var request);

        var decision = new ReasonixUserInputResponse(new Dictionary<string, IReadOnlyList<string>> { ["Which?"] = labels }).ToOutcome(request!);

        Assert.Equal(optionId, decision.SelectedOptionId);
    }

    [Fact]
    public async Task PendingQuestionsAskTheHandlerAndDeclineWhatItCannotAnswer()
    {
        var permission = AcpPermissionRequest.FromParameters(Json.Parse(Parameters));
        // One handler answers "B", which maps to q2:2. The other waits until its token is
        // cancelled, so its 50 ms timeout declines with the cancel option and sets
        // HasDeclinedQuestion.
        var answering = new ReasonixPendingQuestions(
            (request, _) => Task.FromResult(new ReasonixUserInputResponse(
                new Dictionary<string, IReadOnlyList<string>> { [request.Question.Question] = ["B"] })),
            TimeSpan.FromSeconds(5), CancellationToken.None, NullLogger.Instance);
        var silent = new ReasonixPendingQuestions(
            async (_, token) => { await Task.Delay(Timeout.Infinite, token); return null!; },
            TimeSpan.FromMilliseconds(50), CancellationToken.None, NullLogger.Instance);

        var answered = await answering.HandleAsync(permission, CancellationToken.None);
        var timedOut = await silent.HandleAsync(permission, CancellationToken.None);
        // A permission request that is not a question gives null, leaving it to the ordinary
        // permission path.
        var notAQuestion = await answering.HandleAsync(
            AcpPermissionRequest.FromParameters(Json.Parse("""{"toolCall":{"toolCallId":"t1"},"options":[{"optionId":"allow"}]}""")), CancellationToken.None);

        Assert.Equal(("q2:2", false), (answered!.SelectedOptionId, answering.HasDeclinedQuestion));
        Assert.Equal(("q2:cancel", true), (timedOut!.SelectedOptionId, silent.HasDeclinedQuestion));
        Assert.Null(notAQuestion);
    }
}
