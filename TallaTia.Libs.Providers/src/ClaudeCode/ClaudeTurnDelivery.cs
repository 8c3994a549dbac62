/*
 * Buffers the Claude CLI messages of a host-started turn and decides which to forward. While a
 * host prompt is awaiting start, messages before a system "init" message pass straight through.
 * From init onward, messages are held until a result or error releases the whole batch. An empty
 * result with no assistant or user message discards the batch instead. Prompt replays, calls made
 * when no host prompt is awaiting start, and Drain all flush whatever is held. The three fields
 * are the state of one turn and are cleared together by Reset.
 */
namespace TallaTia.Libs.Providers.ClaudeCode;

using TallaTia.Libs.Core.Transport;
using System.Text.Json;

internal sealed class ClaudeTurnDelivery
{
    private readonly List<CliMessage> _heldMessages = [];
    private bool _turnOpen;
    /// <summary>
    /// Set once an assistant or user message is held, so a real turn's empty result is still
    /// forwarded.
    /// </summary>
    private bool _turnHasConversation;

    public IReadOnlyList<CliMessage> Accept(CliMessage message, bool hostPromptAwaitingStart, bool steerEcho = false)
    {
        if (steerEcho)
        {
            // Steer echoes are dropped without touching the buffer, so a turn in progress keeps
            // its held messages.
            return Array.Empty<CliMessage>();
        }

        if (ClaudeStreamCompletionTracker.IsPromptReplay(message))
        {
            // The replay message itself is never forwarded; only messages held before it are.
            return Release();
        }

        if (!hostPromptAwaitingStart)
        {
            var result = Release();
            // Held messages come first so the original order is kept.
            return [.. result, message];
        }

        if (!_turnOpen)
        {
            if (!IsTurnStart(message))
            {
                return [message];
            }

            _turnOpen = true;
        }

        _heldMessages.Add(message);
        if (IsConversation(message))
        {
            _turnHasConversation = true;
        }

        // Example: init, then a result whose "result" is "  " and which is not an error result,
        // with no conversation between them; nothing is forwarded and the buffer is cleared.
        if (IsResult(message) && IsInjectedEmptyResult(message))
        {
            Reset();
            return Array.Empty<CliMessage>();
        }

        if (IsResult(message) || IsError(message))
        {
            return Release();
        }

        return Array.Empty<CliMessage>();
    }

    public IReadOnlyList<CliMessage> Drain() => Release();

    private bool IsInjectedEmptyResult(CliMessage message)
        => !_turnHasConversation
           && !ClaudeStreamCompletionTracker.IsErrorResult(message.Content)
           && IsEmptyResult(message.Content);

    private IReadOnlyList<CliMessage> Release()
    {
        var result = _heldMessages.ToArray();
        Reset();
        return result;
    }

    private void Reset()
    {
        _heldMessages.Clear();
        _turnOpen = false;
        _turnHasConversation = false;
    }

    private static bool IsTurnStart(CliMessage message)
        => string.Equals(message.Type, "system", StringComparison.OrdinalIgnoreCase)
           && message.Content.ValueKind == JsonValueKind.Object
           && message.Content.TryGetProperty("subtype", out var subtype)
           && subtype.ValueKind == JsonValueKind.String
           && string.Equals(subtype.GetString(), "init", StringComparison.Ordinal);

    private static bool IsConversation(CliMessage message)
        => string.Equals(message.Type, "assistant", StringComparison.OrdinalIgnoreCase)
           || string.Equals(message.Type, "user", StringComparison.OrdinalIgnoreCase);

    private static bool IsResult(CliMessage message)
        => string.Equals(message.Type, "result", StringComparison.OrdinalIgnoreCase);

    private static bool IsError(CliMessage message)
        => string.Equals(message.Type, "error", StringComparison.OrdinalIgnoreCase);

    private static bool IsEmptyResult(JsonElement content)
    {
        // A non-object payload or a missing "result" property counts as empty.
        if (content.ValueKind != JsonValueKind.Object || !content.TryGetProperty("result", out var result))
        {
            return true;
        }

        return result.ValueKind == JsonValueKind.Null
               || (result.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(result.GetString()));
    }
}
