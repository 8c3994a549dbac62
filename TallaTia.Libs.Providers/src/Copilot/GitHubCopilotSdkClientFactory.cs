/*
 * Wraps the Copilot SDK client and its sessions behind the ICopilotSdkClient and
 * ICopilotSdkSession interfaces. Creating and resuming a session both go through
 * ValidateFusionSessionAsync before the caller gets the session. For a Fusion model, that method
 * reads the session's model catalog and current model, then has
 * CopilotFusionCompatibility.EnsureRuntimeApplied compare the requested tier with what the runtime
 * applied. If validation fails, the session is disposed; for Fusion models, errors other than
 * cancellation are rethrown as CopilotFusionCompatibilityException. Model listing starts the
 * client and flattens each model's vision capabilities into CopilotSdkModelInfo.
 */
using GitHub.Copilot;

namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// The vision fields are null wherever the SDK model leaves the capability, the limits or the
/// vision block unset.
/// </summary>
internal sealed record CopilotSdkModelInfo(
    string Id,
    bool? SupportsVision,
    int? MaxPromptImages,
    int? MaxPromptImageSize,
    IReadOnlyList<string>? SupportedMediaTypes);

internal sealed class GitHubCopilotSdkClientFactory : ICopilotSdkClientFactory
{
    public ICopilotSdkClient Create(CopilotClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The adapter owns the new CopilotClient, and disposing the adapter disposes that client.
        return new CopilotSdkClientAdapter(new CopilotClient(options));
    }

    private sealed class CopilotSdkClientAdapter(CopilotClient client) : ICopilotSdkClient, IAsyncDisposable
    {
        /// <summary>
        /// Create and resume share one validation path, so a Fusion session is never handed out
        /// unchecked.
        /// </summary>
        public async Task<ICopilotSdkSession> CreateSessionAsync(SessionConfig config, CancellationToken cancellationToken)
            => await ValidateFusionSessionAsync(
                await client.CreateSessionAsync(config, cancellationToken).ConfigureAwait(false),
                config,
                cancellationToken).ConfigureAwait(false);

        public async Task<ICopilotSdkSession> ResumeSessionAsync(
            string sessionId,
            ResumeSessionConfig config,
            CancellationToken cancellationToken)
            => await ValidateFusionSessionAsync(
                await client.ResumeSessionAsync(sessionId, config, cancellationToken).ConfigureAwait(false),
                config,
                cancellationToken).ConfigureAwait(false);

        private static async Task<ICopilotSdkSession> ValidateFusionSessionAsync(
            CopilotSession session,
            SessionConfigBase config,
            CancellationToken cancellationToken)
        {
            try
            {
                // Non-Fusion models skip both RPC calls and are wrapped directly.
                if (CopilotFusionCompatibility.IsFusionModel(config.Model))
                {
                    var catalog = await session.Rpc.Model
                        .ListAsync(null, cancellationToken)
                        .ConfigureAwait(false);
                    var currentModel = await session.Rpc.Model
                        .GetCurrentAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // The tier is null when Capi or FusionTier is absent. An unrecognised wire
                    // value throws here, and the catch below disposes the session and rewraps the
                    // error as a compatibility failure.
                    var requestedTier = config.Capi?.FusionTier is { } rawTier
                        ? CopilotFusionTierJsonConverter.TryParseWireValue(rawTier.Value, out var parsed)
                            ? parsed
                            : throw new InvalidOperationException($"Unexpected SDK Fusion tier '{rawTier.Value}'.")
                        : (CopilotFusionTier?)null;
                    // This uses the current model's own FusionTier first. Otherwise it takes the
                    // catalog's Auto tier whose Id equals the current AutoTier, or
                    // auto.DefaultTier when AutoTier is null. It stays null when there is no Auto
                    // entry or no Id matches.
                    var automaticTier =
                        currentModel.FusionTier
                        ?? (catalog.Auto is { } auto
                            ? (auto.Tiers.FirstOrDefault(
                                candidate => candidate.Id == (currentModel.AutoTier?.Value ?? auto.DefaultTier))?.FusionTier)
                            : null);

                    CopilotFusionCompatibility.EnsureRuntimeApplied(
                        config.Model,
                        requestedTier,
                        currentModel.ModelId,
                        automaticTier);
                }

                return new CopilotSdkSessionAdapter(session);
            }
            catch (Exception ex)
            {
                // The caller never receives this session, so it is disposed here before the
                // exception propagates.
                await session.DisposeAsync().ConfigureAwait(false);
                // Cancellation and existing compatibility errors propagate unchanged. Any other
                // failure for a Fusion model keeps its message and inner exception, prefixed with
                // the unsupported code.
                if (CopilotFusionCompatibility.IsFusionModel(config.Model) &&
                    ex is not OperationCanceledException and not CopilotFusionCompatibilityException)
                {
                    throw new CopilotFusionCompatibilityException(
                        "[copilot_fusion_unsupported] Could not verify the runtime's Fusion configuration. No prompt was sent. " + ex.Message,
                        ex);
                }
                throw;
            }
        }

        public async Task<IReadOnlyList<CopilotSdkModelInfo>> ListModelsAsync(CancellationToken cancellationToken)
        {
            // The client is started before listing, so the list call runs against a started
            // client.
            await client.StartAsync(cancellationToken).ConfigureAwait(false);
            var models = await client.ListModelsAsync(cancellationToken).ConfigureAwait(false);
            return models
                .Select(model => new CopilotSdkModelInfo(
                    model.Id,
                    model.Capabilities?.Supports?.Vision,
                    model.Capabilities?.Limits?.Vision?.MaxPromptImages,
                    model.Capabilities?.Limits?.Vision?.MaxPromptImageSize,
                    model.Capabilities?.Limits?.Vision?.SupportedMediaTypes?.ToList()))
                .ToList();
        }

        public ValueTask DisposeAsync() => client.DisposeAsync();
    }

    private sealed class CopilotSdkSessionAdapter(CopilotSession session) : ICopilotSdkSession, IAsyncDisposable
    {
        public string SessionId => session.SessionId;

        public IDisposable On(Action<SessionEvent> handler)
        {
            // Arguments are null-checked here before being forwarded to the SDK session.
            ArgumentNullException.ThrowIfNull(handler);
            return session.On(handler);
        }

        public Task SendAndWaitAsync(MessageOptions options, TimeSpan timeout, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(options);
            return session.SendAndWaitAsync(options, timeout, cancellationToken);
        }

        public async Task SendAsync(MessageOptions options, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(options);
            await session.SendAsync(options, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes the wrapped SDK session that this adapter owns.
        /// </summary>
        public ValueTask DisposeAsync() => session.DisposeAsync();
    }
}
