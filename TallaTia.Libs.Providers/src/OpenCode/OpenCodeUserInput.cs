/*
 * Converts OpenCode question forms into turn-scoped requests, then turns the user's response back
 * into a form answer. TryCreateRequest builds one question per form field, in field order.
 * CreateFormAnswer walks those questions in the same order and keys each answer by its position,
 * so "q0" belongs to the first field. The message constants describe questions closed without an
 * answer, and ValidateQuestionTimeout checks the wait allowed for an answer.
 */
namespace TallaTia.Libs.Providers.OpenCode;

using System.Globalization;

/// <summary>
/// User-input helper built on OpenCode's <c>question</c> service.
/// </summary>
public static class OpenCodeUserInput
{
    /// <summary>The question was rejected by the user.</summary>
    public const string DeclinedMessage = "The user declined to answer this question.";

    /// <summary>The question was not answered within its timeout.</summary>
    public const string TimeoutMessage = "No answer arrived before the question timed out, so the question was closed.";

    /// <summary>No interactive handler is configured for the turn.</summary>
    public const string NoHandlerMessage = "The user cannot be asked questions in this run, so the question was closed without an answer.";

    /// <summary>The question turn ended before the user answered.</summary>
    public const string TurnEndedMessage = "The run ended before the user answered this question.";

    /// <summary>
    /// Converts an OpenCode question form into a turn-scoped request. Only
    /// <c>question</c> forms are eligible; other forms are left untouched.
    /// </summary>
    public static bool TryCreateRequest(OpenCodeFormInfo form, out OpenCodeUserInputRequest? request)
    {
        ArgumentNullException.ThrowIfNull(form);
        request = null;

        // A form of another kind, or with no fields, yields false with request left null.
        if (!string.Equals(form.Kind, "question", StringComparison.Ordinal) || form.Fields.Count == 0)
        {
            return false;
        }

        var questions = new List<OpenCodeUserQuestion>(form.Fields.Count);
        foreach (var field in form.Fields)
        {
            // The description is preferred and the title is the fallback; whitespace-only text
            // counts as missing.
            var text = FirstNonEmpty(field.Description, field.Title);
            if (text is null)
            {
                // One field with no usable text rejects the whole form, so no partial request is
                // produced.
                return false;
            }

            // An option's label falls back to its value, then to an empty string.
            var options = field.Options.Select(option => new OpenCodeUserQuestionOption(
                FirstNonEmpty(option.Label, option.Value) ?? string.Empty,
                option.Description ?? string.Empty)).ToArray();
            questions.Add(new OpenCodeUserQuestion(
                text,
                field.Title ?? string.Empty,
                string.Equals(field.Type, "multiselect", StringComparison.Ordinal),
                options));
        }

        request = new OpenCodeUserInputRequest(
            form.Id,
            form.SessionId ?? string.Empty,
            form.Metadata?.Tool?.Id,
            questions);
        return true;
    }

    internal static IReadOnlyDictionary<string, object> CreateFormAnswer(
        OpenCodeUserInputRequest request,
        OpenCodeUserInputResponse response)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);

        var answer = new Dictionary<string, object>(StringComparer.Ordinal);
        for (var index = 0; index < request.Questions.Count; index++)
        {
            var question = request.Questions[index];
            // Answers are looked up by question text, so questions with identical text share one
            // selection; unanswered or null entries get no key.
            if (response.Answers is null ||
                !response.Answers.TryGetValue(question.Question, out var selectedValues) ||
                selectedValues is null)
            {
                continue;
            }

            // Blank selections are dropped, and a question left with none is omitted from the
            // answer.
            var values = selectedValues.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            if (values.Length == 0)
            {
                continue;
            }

            // For selections ["a","b"], a multiselect question stores a list of both, while a
            // single-select question stores "a, b".
            answer[FieldKey(index)] = question.MultiSelect ? values.ToList() : string.Join(", ", values);
        }

        return answer;
    }

    /// <summary>
    /// Index 2 gives "q2"; the invariant culture keeps the digits the same under any locale.
    /// </summary>
    internal static string FieldKey(int index) => "q" + index.ToString(CultureInfo.InvariantCulture);

    internal static void ValidateQuestionTimeout(TimeSpan questionTimeout, string parameterName)
    {
        // Timeout.InfiniteTimeSpan is negative, so it is excluded explicitly; zero and every other
        // negative span throw.
        if (questionTimeout != Timeout.InfiniteTimeSpan && questionTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                questionTimeout,
                "QuestionTimeout must be positive or Timeout.InfiniteTimeSpan.");
        }
    }

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value));
}
