namespace TallaTia.Libs.Providers.OpenCode;

using System.Text.Json.Serialization;

/// <summary>
/// Defines how a turn handles OpenCode's <c>question</c> interactions: the handler that
/// answers a question, how long a question may wait for an answer, and an optional
/// callback raised when a question is asked.
/// </summary>
public sealed record OpenCodeTurnInteraction(
    Func<OpenCodeUserInputRequest, CancellationToken, Task<OpenCodeUserInputResponse>> Handler,
    TimeSpan QuestionTimeout,
    Action<OpenCodeUserInputRequest>? OnQuestionAsked = null);
