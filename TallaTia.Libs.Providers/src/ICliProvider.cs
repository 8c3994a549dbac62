using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers;

/// <summary>
/// Interface for TallaTia CLI provider implementations.
/// </summary>
public interface ICliProvider : IAsyncDisposable
{
    /// <summary>
    /// Gets the name of this provider.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets whether this provider is available and ready to use.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Tests the provider connection and basic operations.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>A result indicating success or failure with diagnostic details.</returns>
    Task<CliProviderTestResult> PingAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Typed interface for TallaTia CLI provider implementations with specific options.
/// </summary>
/// <typeparam name="TOptions">The options type for this provider.</typeparam>
public interface ICliProvider<TOptions> : ICliProvider where TOptions : class
{
    /// <summary>
    /// Executes a command through the CLI provider and streams responses.
    /// </summary>
    /// <param name="options">Options specific to this provider.</param>
    /// <param name="prompt">The prompt or command to execute.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>An async stream of CLI messages from the provider.</returns>
    IAsyncEnumerable<CliMessage> ExecuteAsync(
        TOptions options,
        string prompt,
        CancellationToken cancellationToken = default);
}
