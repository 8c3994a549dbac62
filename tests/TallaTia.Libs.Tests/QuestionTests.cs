/*
 * Checks how the Copilot, Omp, Pi and OpenCode providers read a question request from their own
 * wire format and turn answers back into each provider's reply shape. Each reader returns false,
 * not a partial request, when a required field is missing or has the wrong type. It also pins the
 * JSON tokens of CopilotFusionTier and the timeout combinations OpenCodeAgentWorkTurn.Validate
 * accepts.
 */
using System.Text.Json;
using TallaTia.Libs.Providers.Copilot;
using TallaTia.Libs.Providers.Omp;
using TallaTia.Libs.Providers.OpenCode;
using TallaTia.Libs.Providers.Pi;

namespace TallaTia.Libs.Tests;

public sealed class QuestionTests
{
    private const string CopilotQuestion = """{"request_id":"r1","question":"Proceed?","choices":["yes","no"],"allow_freeform":true}""";
    private const string OmpQuestion = """
        {"type":"extension_ui_request","method":"ask","id":"u1","questions":[
          {"id":"q1","question":"Pick","header":"H","multi":true,"options":[{"label":"a"},{"label":"b","description":"B"}]},
          {"id":"q2","question":"Free text"}]}
        """;
    private const string PiBody = """{"toolCallId":"call-1","questions":[{"question":"Pick","multiSelect":true,"options":[{"label":"a","description":"A"}]}]}""";
    private const string OpenCodeQuestion = """
        {"requestId":"q-1","sessionId":"s-1","toolCallId":"c-1","questions":[{"question":"Pick","header":"H","multiSelect":true,"options":[{"label":"a"},{"description":"no label"}]}]}
        """;

    [Fact]
    public void CopilotQuestionRequestIsRead()
    {
        Assert.True(CopilotUserInputRequest.TryFromCliMessage(Json.Message("question.request", CopilotQuestion), out var request));

        Assert.Equal(("r1", "Proceed?", true), (request!.RequestId, request.Question, request.AllowFreeform));
        Assert.Equal(["yes", "no"], request.Choices);
        // The message type gates parsing: the same body under "question.closed" is rejected.
        // Replacing the "no" choice with the number 1 also rejects the whole request.
        Assert.False(CopilotUserInputRequest.TryFromCliMessage(Json.Message("question.closed", CopilotQuestion), out _));
        Assert.False(CopilotUserInputRequest.TryFromCliMessage(Json.Message("question.request", CopilotQuestion.Replace("\"no\"", "1")), out _));
    }

    [Fact]
    public void OmpAskRequestIsRead()
    {
        Assert.True(OmpUserInputRequest.TryFromCliMessage(Json.Message("extension_ui_request", OmpQuestion), out var request));

        Assert.Equal("u1", request!.RequestId);
        // The expected record reuses the parsed Options list because record equality compares that
        // list by reference; the next line checks the option contents.
        Assert.Equal(new OmpUserQuestion("q1", "Pick", "H", true, request.Questions[0].Options), request.Questions[0]);
        Assert.Equal([new("a", ""), new("b", "B")], request.Questions[0].Options);
        // A question with no options, like q2, gets an empty list rather than null.
        Assert.Empty(request.Questions[1].Options);
    }

    [Theory]
    [InlineData("\"method\":\"ask\"", "\"method\":\"input\"")]
    [InlineData("{\"label\":\"a\"}", "{\"text\":\"a\"}")]
    [InlineData("\"id\":\"q2\",", "")]
    public void OmpRejectsOtherMethodsAndMalformedQuestions(string original, string replacement)
    {
        Assert.False(OmpUserInputRequest.TryFromCliMessage(Json.Message("extension_ui_request", OmpQuestion.Replace(original, replacement)), out _));
    }

    [Fact]
    public void OmpMultiSelectAnswersSplitIntoLabelsOrBecomeCustomInput()
    {
        // Option b is relabeled "a, b" so that a label itself contains the ", " separator. The
        // answer ["a, b", "a"] must map to those two labels rather than be split further.
        OmpUserInputRequest.TryFromCliMessage(Json.Message("extension_ui_request", OmpQuestion.Replace("\"label\":\"b\"", "\"label\":\"a, b\"")), out var request);
        var response = new OmpUserInputResponse(new Dictionary<string, IReadOnlyList<string>> { ["Pick"] = ["a, b", "a"], ["Free text"] = ["hello"] });

        var answers = response.ToAskAnswers(request!)!;

        Assert.Equal(["a, b", "a"], answers[0].SelectedOptions);
        // "Free text" has no options, so its answer becomes custom input with nothing selected.
        Assert.Equal(("hello", 0), (answers[1].CustomInput, answers[1].SelectedOptions.Count));
        // When any question, here "Free text", has no answer, no ask answers are produced at all.
        Assert.Null(new OmpUserInputResponse(new Dictionary<string, IReadOnlyList<string>> { ["Pick"] = ["a"] }).ToAskAnswers(request!));
    }

    [Fact]
    public void PiMarkedInputDialogIsAQuestion()
    {
        // A Pi question arrives as an input dialog whose title is the wire marker, a newline, then
        // the JSON body. The request id comes from the dialog id "d1", and the missing header
        // reads as "".
        Assert.True(PiUserInputRequest.TryFromCliMessage(PiMessage(PiUserInputRequest.WireMarker + "\n" + PiBody), out var request));

        Assert.Equal(("d1", "call-1"), (request!.RequestId, request.ToolCallId));
        Assert.Equal(new PiUserQuestion("Pick", "", true, request.Questions[0].Options), Assert.Single(request.Questions));
        Assert.Equal([new("a", "A")], request.Questions[0].Options);
        // Another marker version or a body that is not JSON makes the dialog an ordinary input,
        // not a question.
        Assert.False(PiUserInputRequest.TryFromCliMessage(PiMessage("tallatia:ask_user_question:v2\n" + PiBody), out _));
        Assert.False(PiUserInputRequest.TryFromCliMessage(PiMessage(PiUserInputRequest.WireMarker + "\n{not json"), out _));
        // Selected labels are joined with ", " into a single string per question inside an
        // "answers" object.
        Assert.Equal("""{"answers":{"Pick":"a, b"}}""",
            new PiUserInputResponse(new Dictionary<string, IReadOnlyList<string>> { ["Pick"] = ["a", "b"] }).ToDialogValue());
    }

    [Fact]
    public void OpenCodeQuestionMessageIsRead()
    {
        Assert.True(OpenCodeUserInputRequest.TryFromCliMessage(Json.Message("question", OpenCodeQuestion), out var request));

        Assert.Equal(("q-1", "s-1", "c-1"), (request!.RequestId, request.SessionId, request.ToolCallId));
        // Unlike Claude and Omp, OpenCode keeps an option without a label, giving it an empty
        // label.
        Assert.Equal([new("a", ""), new("", "no label")], Assert.Single(request.Questions).Options);
        Assert.True(request.Questions[0].MultiSelect);
        // A missing sessionId rejects the request.
        Assert.False(OpenCodeUserInputRequest.TryFromCliMessage(Json.Message("question", OpenCodeQuestion.Replace("\"sessionId\":\"s-1\",", "")), out _));
    }

    [Fact]
    public void OpenCodeQuestionFormBecomesARequestAndItsAnswer()
    {
        // In a form.created event, a field's description becomes the question text when present,
        // otherwise its title ("Pets"). An option's label falls back to its value ("blue"), the
        // multiselect type sets MultiSelect, and metadata.tool.id becomes ToolCallId.
        var envelope = new OpenCodeEventEnvelope
        {
            EventName = "message",
            Data = Json.Parse("""
                {"type":"form.created","data":{"sessionID":"s-1","form":{"id":"f-1","sessionID":"s-1","metadata":{"kind":"question","tool":{"id":"call-9"}},
                 "fields":[{"key":"q0","title":"Color","description":"Which color?","type":"select","options":[{"value":"red","label":"Red"},{"value":"blue"}]},
                           {"key":"q1","title":"Pets","type":"multiselect","options":[{"value":"cats"},{"value":"dogs"}]}]}}}
                """),
        };

        Assert.True(OpenCodeUserInput.TryCreateRequest(envelope.Form!, out var request));
        // Answers are keyed by question text, but the form answer is keyed by field key. A select
        // field gets a string, and a multiselect field gets a List<string> with the blank " "
        // entry dropped.
        var answer = OpenCodeUserInput.CreateFormAnswer(request!, new OpenCodeUserInputResponse(
            new Dictionary<string, IReadOnlyList<string>> { ["Which color?"] = ["Red"], ["Pets"] = ["cats", " ", "dogs"] }));

        Assert.Equal(("f-1", "s-1", "call-9", "s-1"), (request!.RequestId, request.SessionId, request.ToolCallId, envelope.SessionId));
        Assert.Equal(["Which color?", "Pets"], request.Questions.Select(question => question.Question));
        Assert.Equal(["Red", "blue"], request.Questions[0].Options.Select(option => option.Label));
        Assert.True(request.Questions[1].MultiSelect);
        Assert.Equal("Red", answer["q0"]);
        Assert.Equal(["cats", "dogs"], Assert.IsType<List<string>>(answer["q1"]));
    }

    /// <summary>
    /// Rows: a form of another kind, a question form with no fields, and a field with only a key
    /// and no title or description.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"form.created","data":{"form":{"id":"f","metadata":{"kind":"permission"},"fields":[{"key":"k","title":"Allow?"}]}}}""")]
    [InlineData("""{"type":"form.created","data":{"form":{"id":"f","metadata":{"kind":"question"},"fields":[]}}}""")]
    [InlineData("""{"type":"form.created","data":{"form":{"id":"f","metadata":{"kind":"question"},"fields":[{"key":"k"}]}}}""")]
    public void FormsThatAreNotAnswerableQuestionsGiveNoRequest(string data)
    {
        var form = new OpenCodeEventEnvelope { Data = Json.Parse(data) }.Form!;

        Assert.False(OpenCodeUserInput.TryCreateRequest(form, out _));
    }

    [Fact]
    public void EnvelopeWithoutAFormOrWithAMalformedOneHasNone()
    {
        Assert.Null(new OpenCodeEventEnvelope { Data = Json.Parse("""{"type":"session.idle","data":{"sessionID":"s"}}""") }.Form);
        // A "fields" value that is not an array yields no form instead of throwing, as does an
        // envelope with no data.
        Assert.Null(new OpenCodeEventEnvelope { Data = Json.Parse("""{"data":{"form":{"id":"f","fields":"x"}}}""") }.Form);
        Assert.Null(new OpenCodeEventEnvelope().Form);
    }

    [Fact]
    public void FusionTiersUseTheirWireTokens()
    {
        // Tokens are lowercase and matched case-sensitively. Numbers are refused when reading, and
        // an undefined enum value throws when writing.
        Assert.Equal("\"high\"", JsonSerializer.Serialize(CopilotFusionTier.High));
        Assert.Equal(CopilotFusionTier.Max, JsonSerializer.Deserialize<CopilotFusionTier>("\"max\""));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<CopilotFusionTier>("\"High\""));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<CopilotFusionTier>("1"));
        Assert.Throws<JsonException>(() => JsonSerializer.Serialize((CopilotFusionTier)7));
    }

    [Fact]
    public void AgentWorkTurnRejectsTimeoutsThatCouldNotSettle()
    {
        // An infinite first timeout with a zero second one is accepted. A zero first timeout, or
        // an infinite second paired with a finite first, throws.
        new OpenCodeAgentWorkTurn(_ => { }, Timeout.InfiniteTimeSpan, TimeSpan.Zero).Validate();

        Assert.Throws<ArgumentOutOfRangeException>(() => new OpenCodeAgentWorkTurn(_ => { }, TimeSpan.Zero, TimeSpan.Zero).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new OpenCodeAgentWorkTurn(_ => { }, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan).Validate());
    }

    /// <summary>
    /// Wraps the given title in a Pi input dialog with id "d1".
    /// </summary>
    private static Core.Transport.CliMessage PiMessage(string title) =>
        new("extension_ui_request", JsonSerializer.SerializeToElement(new { type = "extension_ui_request", method = "input", id = "d1", title }));
}
