/*
 * Wraps another IAcpSessionClient and forwards most calls to it unchanged, adding two behaviours
 * for dsh. InitializeAsync records whether the agent advertised inline image prompts.
 * SupportsImageInput then reports that flag until MarkImageInputUnsupported clears it, so it reads
 * false until initialization has run. StartSessionAsync sends session/resume or session/new
 * itself. When a model is requested, it follows with session/set_config_option carrying a provider
 * and model pair.
 */
using System.Text.Json;
using TallaTia.Libs.Core.Acp;
using TallaTia.Libs.Core.Process;

namespace TallaTia.Libs.Providers.Dsh;

internal sealed class DshAcpSessionClient : IAcpSessionClient
{
    private const string ModelConfigId = "model";

    private readonly IAcpSessionClient _inner;
    private readonly string? _provider;
    /// <summary>
    /// Set by InitializeAsync and cleared by MarkImageInputUnsupported; no locking guards it.
    /// </summary>
    private bool _supportsImageInput;

    public DshAcpSessionClient(IAcpSessionClient inner, string? provider)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _provider = ArgumentValueNormalizer.NormalizeOptionalValue(provider);
    }

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        return _inner.ConnectAsync(cancellationToken);
    }

    public bool SupportsImageInput => _supportsImageInput;

    /// <summary>
    /// Lets a caller turn off inline images after the agent rejects them, without reinitializing
    /// the connection.
    /// </summary>
    public void MarkImageInputUnsupported()
    {
        _supportsImageInput = false;
    }

    public async Task<JsonElement> InitializeAsync(CancellationToken cancellationToken = default)
    {
        var initializeResult = await _inner.InitializeAsync(cancellationToken).ConfigureAwait(false);
        _supportsImageInput = ParsePromptImageCapability(initializeResult);
        return initializeResult;
    }

    public Task<JsonElement> InvokeBootstrapMethodAsync(
        string method,
        object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        return _inner.InvokeBootstrapMethodAsync(method, parameters, cancellationToken);
    }

    public async Task<AcpSessionHandle> StartSessionAsync(
        string workingDirectory,
        string? sessionId,
        string? model,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);

        var requestedSessionId = ArgumentValueNormalizer.NormalizeOptionalValue(sessionId);
        var normalizedModel = ArgumentValueNormalizer.NormalizeOptionalValue(model);
        // The model value is built before any request, so a model without a configured provider
        // throws ArgumentException before a session is created or resumed.
        var modelSelectionValue = normalizedModel is null ? null : ToModelSelectionValue(normalizedModel);

        JsonElement sessionResult;
        string resolvedSessionId;
        // A requested id means resume, and that id is reused as the resolved id without reading
        // the result; otherwise a new session is created and its id must come from the result.
        if (requestedSessionId is not null)
        {
            sessionResult = await _inner.InvokeBootstrapMethodAsync(
                "session/resume",
                new
                {
                    sessionId = requestedSessionId,
                    cwd = workingDirectory,
                    mcpServers = Array.Empty<object>()
                },
                cancellationToken).ConfigureAwait(false);
            resolvedSessionId = requestedSessionId;
        }
        else
        {
            sessionResult = await _inner.InvokeBootstrapMethodAsync(
                "session/new",
                new
                {
                    cwd = workingDirectory,
                    mcpServers = Array.Empty<object>()
                },
                cancellationToken).ConfigureAwait(false);
            resolvedSessionId = ParseSessionId(sessionResult);
        }

        // The model is applied after the session exists, keyed by the resolved id, and the result
        // of this call is discarded.
        if (modelSelectionValue is not null)
        {
            await _inner.InvokeBootstrapMethodAsync(
                "session/set_config_option",
                new
                {
                    sessionId = resolvedSessionId,
                    configId = ModelConfigId,
                    value = modelSelectionValue
                },
                cancellationToken).ConfigureAwait(false);
        }

        // Clone keeps the session result usable after the inner client's JSON document is
        // released; IsResumed is true exactly when an id was requested.
        return new AcpSessionHandle(resolvedSessionId, requestedSessionId is not null, sessionResult.Clone());
    }

    public Task<JsonElement> SetModeAsync(string sessionId, string modeId, CancellationToken cancellationToken = default)
    {
        return _inner.SetModeAsync(sessionId, modeId, cancellationToken);
    }

    public Task<JsonElement> SendPromptAsync(string sessionId, string prompt, CancellationToken cancellationToken = default)
    {
        return _inner.SendPromptAsync(sessionId, prompt, cancellationToken);
    }

    public Task<JsonElement> SendPromptAsync(
        string sessionId,
        string prompt,
        IReadOnlyList<AcpImageBlock> images,
        CancellationToken cancellationToken = default)
    {
        return _inner.SendPromptAsync(sessionId, prompt, images, cancellationToken);
    }

    public IAsyncEnumerable<AcpNotification> ReceiveNotificationsAsync(CancellationToken cancellationToken = default)
    {
        return _inner.ReceiveNotificationsAsync(cancellationToken);
    }

    public string GetDiagnosticSummary()
    {
        return _inner.GetDiagnosticSummary();
    }

    public ValueTask DisposeAsync()
    {
        return _inner.DisposeAsync();
    }

    private string ToModelSelectionValue(string model)
    {
        if (_provider is null)
        {
            throw new ArgumentException(
                $"DshOptions.{nameof(DshOptions.Provider)} is required when DshOptions.{nameof(DshOptions.Model)} '{model}' is set.",
                ModelConfigId);
        }

        // The value is a JSON array string of provider then model; for example, provider "p" and
        // model "m" give ["p","m"].
        return JsonSerializer.Serialize(new[] { _provider, model });
    }

    /// <summary>
    /// True only when agentCapabilities.promptCapabilities.image is the JSON literal true; any
    /// missing level, non-object level or non-boolean value gives false.
    /// </summary>
    private static bool ParsePromptImageCapability(JsonElement initializeResult)
    {
        return initializeResult.ValueKind == JsonValueKind.Object
               && initializeResult.TryGetProperty("agentCapabilities", out var capabilities)
               && capabilities.ValueKind == JsonValueKind.Object
               && capabilities.TryGetProperty("promptCapabilities", out var promptCapabilities)
               && promptCapabilities.ValueKind == JsonValueKind.Object
               && promptCapabilities.TryGetProperty("image", out var imageCapability)
               && imageCapability.ValueKind is JsonValueKind.True or JsonValueKind.False
               && imageCapability.ValueKind == JsonValueKind.True;
    }

    private static string ParseSessionId(JsonElement sessionResult)
    {
        // Requires a non-blank string sessionId; otherwise a JsonException stops session creation,
        // since later calls need the id.
        if (sessionResult.ValueKind == JsonValueKind.Object &&
            sessionResult.TryGetProperty("sessionId", out var sessionIdElement) &&
            sessionIdElement.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(sessionIdElement.GetString()))
        {
            return sessionIdElement.GetString()!;
        }

        throw new JsonException("session/new result did not include a valid sessionId.");
    }
}
