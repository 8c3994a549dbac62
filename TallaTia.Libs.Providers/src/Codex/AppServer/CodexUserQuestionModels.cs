/*
 * Immutable records describe a set of questions for the user with selectable options, the answers
 * as string lists keyed by string, and a thread event that carries a question request.
 */
using CyneVio.CodexSharpSDK.Models;

namespace TallaTia.Libs.Providers.Codex.AppServer;

public sealed record CodexUserQuestionOption(
    string Label,
    string Description);

public sealed record CodexUserQuestion(
    string Id,
    string Header,
    string Question,
    bool IsOther,
    bool IsSecret,
    IReadOnlyList<CodexUserQuestionOption> Options);

public sealed record CodexUserQuestionRequest(
    string RequestId,
    string ThreadId,
    string TurnId,
    string ItemId,
    bool IsBlocking,
    IReadOnlyList<CodexUserQuestion> Questions,
    long? AutoResolutionMs);

public sealed record CodexUserQuestionResponse(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Answers);

/// <summary>
/// The EventType constant is passed to the ThreadEvent base constructor, so every instance of this
/// event carries the same type tag.
/// </summary>
public sealed record CodexUserQuestionEvent(CodexUserQuestionRequest Request) : ThreadEvent(EventType)
{
    public const string EventType = "user_question";
}
