using System.Text.Json.Serialization;
using GitHub.Copilot;

namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// Represents a normalized end-user response to a Copilot <c>ask_user</c> request.
/// </summary>
public sealed record CopilotUserInputResponse
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CopilotUserInputResponse"/> class.
    /// </summary>
    public CopilotUserInputResponse(
        IReadOnlyDictionary<string, IReadOnlyList<string>> Answers)
    {
        this.Answers = Answers;
    }

    /// <summary>
    /// Gets the answers returned by the end user, keyed by question identifier.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Answers { get; init; }

    /// <summary>
    /// Converts the stored answer for the request's question into the SDK reply, or returns null
    /// when no usable answer exists.
    /// </summary>
    internal UserInputResponse? ToSdkResponse(CopilotUserInputRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Exactly one non-blank answer is required; a missing key, a null list, zero answers or
        // several answers all yield null.
        if (Answers is null ||
            !Answers.TryGetValue(request.Question, out var values) ||
            values is null ||
            values.Count != 1 ||
            string.IsNullOrWhiteSpace(values[0]))
        {
            return null;
        }

        var answer = values[0];
        // Matching is ordinal, so an answer that differs from a choice only in case counts as
        // freeform.
        var wasFreeform = !request.Choices.Contains(answer, StringComparer.Ordinal);
        // With no choices offered, any answer is accepted as freeform even if freeform is
        // disallowed.
        if (wasFreeform && request.Choices.Count > 0 && !request.AllowFreeform)
        {
            return null;
        }

        return new UserInputResponse
        {
            Answer = answer,
            WasFreeform = wasFreeform
        };
    }
}

internal sealed class CopilotUserInputDeclinedException : InvalidOperationException
{
    public string RequestId { get; }
}
