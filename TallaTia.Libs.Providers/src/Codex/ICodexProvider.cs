using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Codex;

/// <summary>
/// Specialized provider interface for Codex CLI integration.
/// Extends TallaTia's ICliProvider with Codex-specific capabilities.
/// </summary>
public interface ICodexProvider : ICliProvider
{
    /// <summary>
    /// Creates a new conversation session for maintaining context across multiple messages.
    /// </summary>
    /// <param name="options">Configuration options for the session.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>A session handle for sending messages and maintaining context.</returns>
    Task<CodexSessionHandle> CreateSessionAsync(
        CodexSessionOptions options,
        CancellationToken cancellationToken = default);
}
