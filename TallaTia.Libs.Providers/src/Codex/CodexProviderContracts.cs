/*
 * Classifies Codex thread events as turn-ending and pulls out their message, describes image
 * attachments against a fixed list of media types, and bundles a client, thread and optional
 * app-server session into one handle. Answering user questions and steering depend on that
 * app-server session being present. Disposing the handle releases the thread, then the client,
 * then the app server, at most once.
 */
using System.Text.Json.Serialization;
using TallaTia.Libs.Providers.Codex.AppServer;
using CyneVio.CodexSharpSDK.Client;
using CyneVio.CodexSharpSDK.Models;

namespace TallaTia.Libs.Providers.Codex;

public static class CodexEventInspector
{
    public static bool IsTerminalEvent(ThreadEvent threadEvent)
    {
        ArgumentNullException.ThrowIfNull(threadEvent);

        // Completed, failed and thread-error events end a turn; any other event type returns
        // false.
        return threadEvent is TurnCompletedEvent or TurnFailedEvent or ThreadErrorEvent;
    }

    public static bool TryExtractTerminalMessage(ThreadEvent threadEvent, out string? terminalMessage)
    {
        ArgumentNullException.ThrowIfNull(threadEvent);

        // A failed event whose error message is blank falls to the default arm, so the method
        // returns false with a null message.
        terminalMessage = threadEvent switch
        {
            TurnCompletedEvent completed when !string.IsNullOrWhiteSpace(completed.Result) => completed.Result,
            TurnFailedEvent failed when !string.IsNullOrWhiteSpace(failed.Error.Message) => failed.Error.Message,
            ThreadErrorEvent error when !string.IsNullOrWhiteSpace(error.Message) => error.Message,
            _ => null
        };

        return !string.IsNullOrWhiteSpace(terminalMessage);
    }
}

public sealed record CodexImageAttachment(string MediaType, [property: JsonIgnore] ReadOnlyMemory<byte> Data)
{
    public static readonly IReadOnlyList<string> SupportedMediaTypes = ["image/png", "image/jpeg", "image/gif", "image/webp"];

    /// <summary>
    /// Matching ignores case, so "IMAGE/PNG" is accepted; null returns false.
    /// </summary>
    public static bool IsSupportedMediaType(string? mediaType)
        => mediaType is not null && SupportedMediaTypes.Any(supported => string.Equals(supported, mediaType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shows only the byte length, not the image contents.
    /// </summary>
    public override string ToString()
        => $"CodexImageAttachment {{ MediaType = {MediaType}, ByteLength = {Data.Length} }}";
}

public sealed class CodexSessionHandle : IAsyncDisposable
{
    private readonly CodexClient _client;
    private readonly CodexAppServerSession? _appServer;
    /// <summary>
    /// 0 while live, 1 once disposal has started.
    /// </summary>
    private int _disposed;

    internal CodexSessionHandle(CodexClient client, CodexThread thread, CodexAppServerSession? appServer = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        Thread = thread ?? throw new ArgumentNullException(nameof(thread));
        _appServer = appServer;
    }

    public CodexThread Thread { get; }

    public bool SupportsUserQuestions => _appServer?.SupportsUserQuestions == true;

    public bool SupportsSteering => _appServer is not null;

    public Task<bool> TryAnswerUserQuestionAsync(
        string requestId,
        CodexUserQuestionResponse response,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(requestId);

        // Without an app-server session, no request is sent and the result is false.
        return _appServer is not null
            ? _appServer.RespondToUserQuestionAsync(requestId, response, cancellationToken)
            : Task.FromResult(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller to swap 0 to 1 continues; later or concurrent calls return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        Thread.Dispose();
        _client.Dispose();
        if (_appServer is not null)
        {
            await _appServer.DisposeAsync().ConfigureAwait(false);
        }
    }
}
