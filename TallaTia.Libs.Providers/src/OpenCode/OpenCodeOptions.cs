/*
 * Immutable settings record for the OpenCode provider, covering the executable, server address and
 * password, working directory, model, session identity, timeouts, environment variables, skill
 * paths, extra arguments, an optional user-input callback and steering mode. Callers set values
 * with object initializers or `with` expressions. Properties left unset keep empty strings, empty
 * collections, null timeouts or the shared defaults.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TallaTia.Libs.Core.Abstractions;
using TallaTia.Libs.Providers.Json;
using Microsoft.Extensions.Logging;

namespace TallaTia.Libs.Providers.OpenCode;

public sealed record OpenCodeOptions
{
    /// <summary>
    /// These shared defaults seed the matching instance properties below, for example
    /// QuestionTimeout starts at 30 minutes unless an initializer overrides it.
    /// </summary>
    public static readonly TimeSpan DefaultQuestionTimeout = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan DefaultSteerDeliveryTimeout = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DefaultAgentWorkWaitTimeout = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan DefaultAgentWorkSettleInterval = TimeSpan.FromSeconds(2);

    public string ExecutablePath { get; init; } = string.Empty;

    public string BaseUrl { get; init; } = string.Empty;

    public string ServerPassword { get; init; } = string.Empty;

    public string WorkingDirectory { get; init; } = string.Empty;

    public string Workspace { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public string SessionId { get; init; } = string.Empty;

    public string SessionTitle { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, so null means no value was given, unlike the non-nullable timeouts further down,
    /// which always hold a default.
    /// </summary>
    public TimeSpan? StartupTimeout { get; init; }

    public TimeSpan? RequestTimeout { get; init; }

    /// <summary>
    /// Starts as an empty map rather than null, so callers can enumerate it without a null check
    /// unless an initializer assigns null.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables { get; init; }
        = new Dictionary<string, string>();

    public IReadOnlyDictionary<string, string> RunEnvironmentVariables { get; init; }
        = new Dictionary<string, string>();

    public TimeSpan? SessionIdleTimeout { get; init; }

    public IReadOnlyList<string> SkillPaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ExtraArguments { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null by default, meaning no callback is configured.
    /// </summary>
    public Func<OpenCodeUserInputRequest, CancellationToken, Task<OpenCodeUserInputResponse>>? UserInputHandler { get; init; }

    public TimeSpan QuestionTimeout { get; init; } = DefaultQuestionTimeout;

    public OpenCodeRunSteering Steering { get; init; } = OpenCodeRunSteering.Disabled;

    public TimeSpan SteerDeliveryTimeout { get; init; } = DefaultSteerDeliveryTimeout;

    public bool EmitAgentWorkSnapshots { get; init; } = true;

    public TimeSpan AgentWorkWaitTimeout { get; init; } = DefaultAgentWorkWaitTimeout;

    public TimeSpan AgentWorkSettleInterval { get; init; } = DefaultAgentWorkSettleInterval;

    /// <summary>
    /// Prints a subset of the settings, leaving out the environment maps, skill paths, extra
    /// arguments and steering. The password shows as "null" when null or empty and as
    /// "&lt;redacted&gt;" otherwise, and the handler shows only "set" or "null".
    /// </summary>
    public override string ToString() =>
        $"OpenCodeOptions {{ ExecutablePath = {ExecutablePath}, BaseUrl = {BaseUrl}, WorkingDirectory = {WorkingDirectory}, Workspace = {Workspace}, Model = {Model}, SessionId = {SessionId}, ServerPassword = {(string.IsNullOrEmpty(ServerPassword) ? "null" : "<redacted>")}, UserInputHandler = {(UserInputHandler is null ? "null" : "set")}, QuestionTimeout = {QuestionTimeout} }}";
}
