/*
 * Internal abstractions over the GitHub Copilot SDK. A factory builds a client from
 * CopilotClientOptions, and the client creates or resumes sessions and lists models. Sessions
 * raise SessionEvent callbacks through On and accept messages either without waiting or with a
 * timed wait. Above these, the gateway takes a CopilotSdkRequest and either builds a runtime or
 * streams CopilotSdkStreamEvent values directly. A runtime streams events for one session id.
 */
using GitHub.Copilot;

namespace TallaTia.Libs.Providers.Copilot;

internal enum CopilotSdkStreamEventType
{
    SessionStarted,
    SessionResumed,
    SessionReused,
    TextDelta,
    Error,
    Completed,
    ReasoningDelta,
    StreamingDelta,
    ToolExecutionStart,
    ToolExecutionEnd,
    RawEvent,
    AssistantSnapshot,
    QuestionRequested,
    QuestionClosed,
    Diagnostic,
}

internal interface ICopilotSdkClient : IAsyncDisposable
{
    Task<ICopilotSdkSession> CreateSessionAsync(SessionConfig config, CancellationToken cancellationToken);

    Task<ICopilotSdkSession> ResumeSessionAsync(string sessionId, ResumeSessionConfig config, CancellationToken cancellationToken);

    Task<IReadOnlyList<CopilotSdkModelInfo>> ListModelsAsync(CancellationToken cancellationToken);
}

internal interface ICopilotSdkClientFactory
{
    ICopilotSdkClient Create(CopilotClientOptions options);
}

internal interface ICopilotSdkGateway
{
    Task<ICopilotSdkRuntime> CreateRuntimeAsync(CopilotSdkRequest request, CancellationToken cancellationToken = default);

    IAsyncEnumerable<CopilotSdkStreamEvent> SendPromptAsync(CopilotSdkRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CopilotSdkModelInfo>> ListModelsAsync(CopilotSdkRequest request, CancellationToken cancellationToken = default);
}

internal interface ICopilotSdkRuntime : IAsyncDisposable
{
    string SessionId { get; }

    IAsyncEnumerable<CopilotSdkStreamEvent> SendPromptAsync(CopilotSdkRequest request, CancellationToken cancellationToken = default);
}

internal interface ICopilotSdkSession : IAsyncDisposable
{
    string SessionId { get; }

    IDisposable On(Action<SessionEvent> handler);

    /// <summary>
    /// Unlike SendAsync, this call takes a timeout that bounds the wait.
    /// </summary>
    Task SendAndWaitAsync(MessageOptions options, TimeSpan timeout, CancellationToken cancellationToken);

    Task SendAsync(MessageOptions options, CancellationToken cancellationToken);
}
