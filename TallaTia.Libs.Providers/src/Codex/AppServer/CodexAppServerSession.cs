/*
 * Runs one codex app-server child process with a JSON client on its streams as a session that
 * starts or resumes threads and streams turn events. OpenAsync starts the process, builds the
 * client, and completes the initialize handshake under a 30-second limit before a session exists;
 * if any step fails, it disposes both. The static builders turn environment settings,
 * ThreadOptions and config into the values and JSON that RunTurnAsync sends for thread start or
 * resume and for each turn. The run loop and the steering callback share the last loaded thread
 * id, and the callback uses it to route steer messages.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CyneVio.CodexSharpSDK.Client;
using CyneVio.CodexSharpSDK.Execution;
using CyneVio.CodexSharpSDK.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TallaTia.Libs.Core.Process;

namespace TallaTia.Libs.Providers.Codex.AppServer;

internal sealed class CodexAppServerSession : IAsyncDisposable
{
    /// <summary>
    /// MeetsMinimumCliVersion compares only major, minor and build against this value.
    /// </summary>
    public static readonly Version MinimumCliVersion = new(0, 163, 0);
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);
    private const string ExecutableOriginatorEnvironmentName = "CODEX_INTERNAL_ORIGINATOR_OVERRIDE";
    private const string SdkOriginator = "codex_sdk_csharp";
    private const string OpenAiBaseUrlEnvironmentName = "OPENAI_BASE_URL";
    private const string CodexApiKeyEnvironmentName = "CODEX_API_KEY";
    private const string ConfigFeaturesKey = "features";
    private const string TextInputType = "text";
    private const string ImageInputType = "image";

    private readonly CodexAppServerProcess _process;
    private readonly CodexAppServerClient _client;
    private readonly ILogger _logger;
    private readonly bool _supportsUserQuestions;
    private CodexRunSteering? _steering;
    /// <summary>
    /// Written by RunTurnAsync after a thread is started or resumed, so a following turn on the
    /// same thread can skip the resume request; the steering callback also reads it.
    /// </summary>
    private string? _loadedThreadId;
    /// <summary>
    /// Stays at the options default until AttachSteering replaces it.
    /// </summary>
    private TimeSpan _steerDeliveryTimeout = CodexSessionOptions.DefaultSteerDeliveryTimeout;

    private CodexAppServerSession(CodexAppServerProcess process, CodexAppServerClient client, ILogger logger, bool supportsUserQuestions)
    {
        _process = process;
        _client = client;
        _logger = logger;
        _supportsUserQuestions = supportsUserQuestions;
    }

    public bool SupportsUserQuestions => _supportsUserQuestions;

    public static async Task<CodexAppServerSession> OpenAsync(
        string executablePath,
        IReadOnlyDictionary<string, string> environment,
        string? workingDirectory,
        CodexUserInputHandler? userInputHandler,
        TimeSpan questionTimeout,
        ILogger? logger,
        CancellationToken cancellationToken,
        ICliResourceLimitProvider? resourceLimitProvider = null)
    {
        var effectiveLogger = logger ?? NullLogger.Instance;
        var process = CodexAppServerProcess.Start(
            executablePath,
            environment,
            workingDirectory,
            effectiveLogger,
            resourceLimitProvider);

        var client = new CodexAppServerClient(process.Output, process.Input, userInputHandler, questionTimeout, effectiveLogger);

        try
        {
            client.Start();
            // The caller's token and the handshake limit both cancel this source, so either one
            // aborts both the initialize request and the feature check below.
            using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshakeCts.CancelAfter(HandshakeTimeout);
            await client.InitializeAsync(handshakeCts.Token).ConfigureAwait(false);
            // With a handler, the server must list the feature; otherwise opening fails here and
            // the catch block tears the process down.
            if (userInputHandler is not null)
            {
                var hasFeature = await client.HasExperimentalFeatureAsync(
                    "default_mode_request_user_input", handshakeCts.Token).ConfigureAwait(false);
                if (!hasFeature)
                {
                    throw new NotSupportedException(
                        "codex app-server does not list the 'default_mode_request_user_input' feature, so user-input requests are unavailable.");
                }
            }

            // By this point any feature check has passed, so this only records whether a handler
            // was supplied.
            var supportsUserQuestions = userInputHandler is not null;
            return new CodexAppServerSession(process, client, effectiveLogger, supportsUserQuestions);
        }
        catch
        {
            // The client is disposed before the process it reads from, and the original exception
            // is rethrown unchanged.
            await client.DisposeAsync().ConfigureAwait(false);
            await process.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Convenience overload that sends the turn with no image attachments.
    /// </summary>
    public IAsyncEnumerable<ThreadEvent> RunTurnAsync(
        string? threadId,
        string prompt,
        JsonObject threadParameters,
        JsonObject turnParameters,
        CancellationToken cancellationToken = default)
        => RunTurnAsync(threadId, prompt, [], threadParameters, turnParameters, cancellationToken);

    public async IAsyncEnumerable<ThreadEvent> RunTurnAsync(
        string? threadId,
        string prompt,
        IReadOnlyList<CodexImageAttachment> imageAttachments,
        JsonObject threadParameters,
        JsonObject turnParameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(imageAttachments);
        ArgumentNullException.ThrowIfNull(threadParameters);
        ArgumentNullException.ThrowIfNull(turnParameters);

        // A blank id starts a new thread, an id equal to the loaded one is reused without a
        // request, and any other id is resumed; for example, two turns on "t1" resume once and
        // then reuse.
        string resolvedThreadId;
        if (string.IsNullOrWhiteSpace(threadId))
        {
            resolvedThreadId = await _client.StartThreadAsync(threadParameters, cancellationToken).ConfigureAwait(false);
        }
        else if (string.Equals(_loadedThreadId, threadId, StringComparison.Ordinal))
        {
            resolvedThreadId = threadId;
        }
        else
        {
            resolvedThreadId = await _client.ResumeThreadAsync(threadId, threadParameters, cancellationToken).ConfigureAwait(false);
        }

        // Recorded before the first yield, so steering targets the new thread even while the
        // caller is still handling its events.
        _loadedThreadId = resolvedThreadId;
        // Every run yields this event first, including when the thread was reused.
        yield return new ThreadStartedEvent(resolvedThreadId);

        if (imageAttachments.Count > 0)
        {
            _logger.LogDebug(
                "Codex app-server turn carries {ImageCount} image attachment(s): {Images}",
                imageAttachments.Count,
                string.Join(", ", imageAttachments));
        }

        var turnInput = BuildTurnInput(prompt, imageAttachments);

        await foreach (var evt in _client.RunTurnAsync(resolvedThreadId, turnInput, turnParameters, cancellationToken).ConfigureAwait(false))
        {
            yield return evt;
        }
    }

    /// <summary>
    /// The prompt is always the first input item, followed by one image item per attachment in
    /// order; a prompt with two images gives three items.
    /// </summary>
    internal static JsonArray BuildTurnInput(string prompt, IReadOnlyList<CodexImageAttachment> imageAttachments)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(imageAttachments);

        var input = new JsonArray
        {
            new JsonObject
            {
                // The same constant serves both as the type value and as the key that holds the
                // prompt text.
                ["type"] = TextInputType,
                [TextInputType] = prompt,
                ["text_elements"] = new JsonArray()
            }
        };

        foreach (var attachment in imageAttachments)
        {
            input.Add(new JsonObject
            {
                ["type"] = ImageInputType,
                ["url"] = BuildDataUrl(attachment)
            });
        }

        return input;
    }

    /// <summary>
    /// Builds an RFC 2397 data URL; an attachment with media type image/png becomes
    /// "data:image/png;base64," followed by the Base64 encoding of its bytes.
    /// </summary>
    internal static string BuildDataUrl(CodexImageAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);

        return $"data:{attachment.MediaType};base64," +
               Convert.ToBase64String(attachment.Data.Span);
    }

    public Task<bool> RespondToUserQuestionAsync(string requestId, CodexUserQuestionResponse response, CancellationToken cancellationToken)
        => _client.RespondToUserQuestionAsync(requestId, response, cancellationToken);

    public void AttachSteering(CodexRunSteering steering, TimeSpan deliveryTimeout)
    {
        ArgumentNullException.ThrowIfNull(steering);
        // Infinite and zero or negative timeouts are rejected before any state changes, so a
        // failed call leaves the previous steering in place.
        if (deliveryTimeout == Timeout.InfiniteTimeSpan || deliveryTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(deliveryTimeout),
                deliveryTimeout,
                "The steering delivery timeout must be positive and finite.");
        }

        _steerDeliveryTimeout = deliveryTimeout;
        _steering = steering;
        steering.Attach((steerId, text, cancellationToken) =>
        {
            // Snapshot the thread id so the delivery stays consistent while the
            // run loop may rewrite it when it starts or resumes a different thread.
            var threadId = Volatile.Read(ref _loadedThreadId);
            // Returns NotSteerable when no thread has been loaded yet in this session.
            return threadId is null
                ? Task.FromResult(CodexSteerResult.NotSteerable)
                : _client.TrySteerAsync(steerId, threadId, text, _steerDeliveryTimeout, steering, cancellationToken);
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Steering is detached first, and then the client and the process are disposed in the same
        // order as OpenAsync's failure path.
        _steering?.Detach();
        _steering = null;
        await _client.DisposeAsync().ConfigureAwait(false);
        await _process.DisposeAsync().ConfigureAwait(false);
    }

    public static bool MeetsMinimumCliVersion(string? installedVersion)
    {
        if (string.IsNullOrWhiteSpace(installedVersion))
        {
            return false;
        }

        // Takes the first dotted number with two to four parts from anywhere in the text, so
        // "codex-cli 0.163.1" yields "0.163.1".
        var match = Regex.Match(installedVersion, @"\d+(\.\d+){1,3}");
        if (!match.Success || !Version.TryParse(match.Value, out var parsed))
        {
            return false;
        }

        return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0)) >= MinimumCliVersion;
    }

    public static IReadOnlyDictionary<string, string> BuildEnvironment(
        IReadOnlyDictionary<string, string>? environmentOverride,
        string? baseUrl,
        string? apiKey)
    {
        var env = new Dictionary<string, string>(StringComparer.Ordinal);
        // An override replaces the current process environment entirely instead of being merged
        // with it.
        if (environmentOverride is not null)
        {
            foreach (var (key, value) in environmentOverride)
            {
                env[key] = value;
            }
        }
        else
        {
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                // Entries whose key or value is not a string are skipped.
                if (entry.Key is string key && entry.Value is string value)
                {
                    env[key] = value;
                }
            }
        }

        // TryAdd keeps any originator value that is already in the environment, while the base URL
        // and API key below overwrite existing entries whenever they are not blank.
        env.TryAdd(ExecutableOriginatorEnvironmentName, SdkOriginator);
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            env[OpenAiBaseUrlEnvironmentName] = baseUrl!;
        }

        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            env[CodexApiKeyEnvironmentName] = apiKey!;
        }

        return env;
    }

    public static JsonObject BuildThreadParameters(ThreadOptions threadOptions, JsonObject? config, bool enableUserInput = true)
    {
        ArgumentNullException.ThrowIfNull(threadOptions);

        // Works on a deep copy, so the caller's config is never modified.
        var configNode = config is null ? new JsonObject() : (JsonObject)config.DeepClone();
        // An existing features object is extended; a missing value or one that is not an object is
        // replaced by an empty object.
        var featuresNode = configNode[ConfigFeaturesKey] as JsonObject ?? new JsonObject();

        // The order matters: the user-input flag is set first, then enabled names, then disabled
        // names. A name in both lists ends up false, and a disabled list can switch the user-input
        // flag back off. Names are trimmed, so " x " and "x" set the same key.
        if (enableUserInput)
        {
            featuresNode["default_mode_request_user_input"] = true;
        }

        foreach (var featureName in threadOptions.EnabledFeatures ?? [])
        {
            if (!string.IsNullOrWhiteSpace(featureName))
            {
                featuresNode[featureName.Trim()] = true;
            }
        }

        foreach (var featureName in threadOptions.DisabledFeatures ?? [])
        {
            if (!string.IsNullOrWhiteSpace(featureName))
            {
                featuresNode[featureName.Trim()] = false;
            }
        }

        // Reassigning is needed when the features object was newly created above.
        configNode[ConfigFeaturesKey] = featuresNode;

        var parameters = new JsonObject
        {
            ["config"] = configNode
        };

        // Optional keys are only emitted when set, so the server keeps its own defaults for the
        // rest.
        if (!string.IsNullOrWhiteSpace(threadOptions.Model))
        {
            parameters["model"] = threadOptions.Model!;
        }

        if (!string.IsNullOrWhiteSpace(threadOptions.WorkingDirectory))
        {
            parameters["cwd"] = threadOptions.WorkingDirectory!;
        }

        if (threadOptions.SandboxMode is { } sandboxMode)
        {
            parameters["sandbox"] = sandboxMode.ToCliValue();
        }

        if (threadOptions.ApprovalPolicy is { } approvalMode)
        {
            parameters["approvalPolicy"] = approvalMode.ToCliValue();
        }

        return parameters;
    }

    public static JsonObject BuildTurnParameters(ThreadOptions threadOptions)
    {
        ArgumentNullException.ThrowIfNull(threadOptions);

        var parameters = new JsonObject();

        if (threadOptions.ModelReasoningEffort is { } effort)
        {
            parameters["effort"] = effort.ToCliValue();
        }

        // A sandboxPolicy is only sent for WorkspaceWrite with at least one additional directory.
        // Blank entries are dropped, so the roots array can end up empty. Network access is true
        // only when explicitly enabled, and null counts as false.
        if (threadOptions.SandboxMode == SandboxMode.WorkspaceWrite && threadOptions.AdditionalDirectories is { Count: > 0 } directories)
        {
            var writableRoots = new JsonArray();
            foreach (var directory in directories.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                writableRoots.Add(directory.Trim());
            }

            parameters["sandboxPolicy"] = new JsonObject
            {
                ["type"] = "workspaceWrite",
                ["writableRoots"] = writableRoots,
                ["networkAccess"] = threadOptions.NetworkAccessEnabled == true
            };
        }

        return parameters;
    }
}
