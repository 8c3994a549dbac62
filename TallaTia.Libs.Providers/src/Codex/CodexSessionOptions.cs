using System.Text.Json.Nodes;
using TallaTia.Libs.Providers.Codex.AppServer;
using ThreadOptions = CyneVio.CodexSharpSDK.Client.ThreadOptions;

namespace TallaTia.Libs.Providers.Codex;

/// <summary>
/// Structured options used to configure the Codex executor session.
/// </summary>
public sealed record CodexSessionOptions
{
    /// <summary>
    /// Default duration to wait for a user answer to a server-initiated question.
    /// Answers that arrive later are stale and rejected.
    /// </summary>
    public static readonly TimeSpan DefaultQuestionTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Default timeout for delivering a <c>turn/steer</c> request to the Codex
    /// process. Steering is fire-and-forget for the caller and asynchronous on the wire.
    /// </summary>
    public static readonly TimeSpan DefaultSteerDeliveryTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Explicit Codex executable path.
    /// Highest priority; bypasses environment variables and auto-discovery.
    /// </summary>
    public string? ExecutablePath { get; init; }

    /// <summary>
    /// API key for authentication.
    /// </summary>
    public string? ApiKey { get; init; }

    /// <summary>
    /// Custom base URL for the API.
    /// </summary>
    public string? BaseUrl { get; init; }

    /// <summary>
    /// Thread ID for resuming an existing thread.
    /// </summary>
    public string? ThreadId { get; init; }

    /// <summary>
    /// Configuration object for the Codex CLI.
    /// </summary>
    public JsonObject? Config { get; init; }

    /// <summary>
    /// Environment variables for Codex process.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables { get; init; } = new Dictionary<string, string>();
    
    /// <summary>
    /// Thread options for configuring the conversation thread.
    /// Includes settings like SkipGitRepoCheck, Model, AdditionalDirectories, 
    /// ModelReasoningEffort, and SandboxMode.
    /// </summary>
    public ThreadOptions? ThreadOptions { get; init; } = new ThreadOptions();

    /// <summary>
    /// Optional non-interactive answer provider. When supplied, a direct executor
    /// response for a supported structured question method is emitted as an AgentMessage.
    /// </summary>
    public CodexUserInputHandler? UserInputHandler { get; init; }

    /// <summary>
    /// Enables the interactive question bridge, including the built-in stdio transport.
    /// A <see cref="UserInputHandler"/> always enables the bridge.
    /// </summary>
    public bool InteractiveUserInput { get; init; }

    /// <summary>
    /// Window used to inject input into the active run at the next observation
    /// point between tool batches, rather than starting a new turn.
    /// Supplied by the caller so it exists before the run begins;
    /// the run attaches to it while active. Each session owns its window.
    /// </summary>
    public CodexRunSteering? Steering { get; init; }

    /// <summary>
    /// Maximum wait for a user response to a server-initiated question. Responses
    /// received after the wait ends are rejected with a timeout error.
    /// </summary>
    public TimeSpan QuestionTimeout { get; init; } = DefaultQuestionTimeout;

    /// <summary>
    /// Maximum wait for a <c>turn/steer</c> delivery to be acknowledged by the
    /// Codex process. Prevents an unbounded pile-up of in-flight injections when
    /// steering outpaces the model's observation points.
    /// </summary>
    public TimeSpan SteerDeliveryTimeout { get; init; } = DefaultSteerDeliveryTimeout;
}
