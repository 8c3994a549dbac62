using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Channels;

namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Exception raised when an OpenCode API request fails.
/// </summary>
public class OpenCodeApiException : InvalidOperationException
{
    /// <summary>
    /// Initializes a new OpenCode API exception.
    /// </summary>
    /// <param name="statusCode">HTTP status code returned by OpenCode.</param>
    /// <param name="message">Error message.</param>
    /// <param name="responseBody">Response body, when available.</param>
    public OpenCodeApiException(
        HttpStatusCode statusCode,
        string message,
        string? responseBody = null)
        : base(
            responseBody is null
                ? message
                : $"{message} Response: {responseBody}")
    {
        // The status is kept as its own property so callers can branch on it without parsing the
        // message. The subclasses fix it: authentication failures always carry 401 Unauthorized,
        // while the unsupported-API failure carries 200 OK because the server did answer, just not
        // with the expected API. Code that reads only the status as a failure signal therefore
        // cannot tell that case from success and must test the exception type as well.
        StatusCode = statusCode;
        // Whenever the body is non-null it is also folded into Message as "<message> Response:
        // <body>", so logging the message already includes it. A null body leaves the message with
        // no suffix. For the unsupported-API failure this holds the bounded excerpt passed by the
        // caller, not the full response. The authentication failure never passes a body, so it is
        // always null there.
        ResponseBody = responseBody;
    }

    /// <summary>
    /// Gets the HTTP status code returned by OpenCode.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// Gets the response body when available.
    /// </summary>
    public string? ResponseBody { get; }
}

/// <summary>
/// The OpenCode server rejected or demanded authentication for an API request.
/// </summary>
public sealed class OpenCodeAuthenticationException : OpenCodeApiException
{
    /// <summary>
    /// Initializes a new authentication failure for the given request.
    /// </summary>
    /// <param name="requestUri">The API path whose authentication failed.</param>
    public OpenCodeAuthenticationException(string requestUri)
        : base(
            HttpStatusCode.Unauthorized,
            $"OpenCode API authentication failed for '{requestUri}' (HTTP 401). " +
            "The OpenCode server password is missing or wrong; configure the server password for this runtime.")
    {
    }
}

/// <summary>
/// The server answered but does not expose the supported OpenCode 2.0 API.
/// </summary>
public sealed class OpenCodeUnsupportedApiException : OpenCodeApiException
{
    /// <summary>
    /// Initializes a new unsupported-API failure for the given request.
    /// </summary>
    /// <param name="requestUri">The API path that returned a non-OpenCode response.</param>
    /// <param name="bodyExcerpt">Bounded excerpt of the offending response body.</param>
    public OpenCodeUnsupportedApiException(string requestUri, string bodyExcerpt)
        : base(
            HttpStatusCode.OK,
            $"OpenCode API request to '{requestUri}' returned a response that is not the OpenCode 2.0 API. " +
            "The server does not expose the supported OpenCode API (OpenCode 2.0 is required).",
            bodyExcerpt)
    {
    }
}

/// <summary>
/// Options for the deterministic OpenCode fixture server.
/// </summary>
public sealed class OpenCodeFixtureServerOptions
{
    /// <summary>
    /// Port to bind; zero or null asks the operating system for a port.
    /// </summary>
    public int? Port { get; init; }

    /// <summary>
    /// Hostname used in returned OpenCode server URLs.
    /// </summary>
    public string Hostname { get; init; } = "127.0.0.1";

    /// <summary>
    /// Returned OpenCode server version.
    /// </summary>
    public string Version { get; init; } = "2.0.32";

    /// <summary>
    /// Expected passwords for both Basic and legacy query authentication.
    /// </summary>
    public string? ServerPassword { get; init; }

    /// <summary>
    /// Whether fixture endpoints enforce OpenCode authentication.
    /// </summary>
    public bool RequireAuthentication { get; init; } = true;

    /// <summary>
    /// Text prefix emitted by the built-in prompt fixture.
    /// </summary>
    public string AssistantPrefix { get; init; } = "READY";

    /// <summary>
    /// Model IDs whose prompts produce OpenCode parts without any text.
    /// </summary>
    public IReadOnlyCollection<string> EmptyTextModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Model IDs whose prompt responses contain no JSON body.
    /// </summary>
    public IReadOnlyCollection<string> EmptyBodyModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Model IDs whose prompt responses contain an invalid OpenCode shape.
    /// </summary>
    public IReadOnlyCollection<string> InvalidModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Model IDs whose prompt responses contain non-JSON text.
    /// </summary>
    public IReadOnlyCollection<string> NonJsonModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Model IDs whose prompts fail predictably.
    /// </summary>
    public IReadOnlyCollection<string> FailingModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Model IDs whose prompts trigger an OpenCode question form.
    /// </summary>
    public IReadOnlyCollection<string> QuestionModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Deterministic question-form script used by question model IDs.
    /// </summary>
    public OpenCodeFixtureQuestionScript QuestionScript { get; init; } = new();

    /// <summary>
    /// Model IDs whose prompts trigger a task handoff (child session).
    /// </summary>
    public IReadOnlyCollection<string> ChildSessionModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Deterministic child-session handoff script used by child-session model IDs.
    /// </summary>
    public OpenCodeFixtureChildSessionScript ChildSessionScript { get; init; } = new();

    /// <summary>
    /// Model IDs whose prompts run until a steer or interrupt settles them.
    /// </summary>
    public IReadOnlyCollection<string> SteerModelIds { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Deterministic mid-flight steering script used by steer model IDs.
    /// </summary>
    public OpenCodeFixtureSteerScript SteerScript { get; init; } = new();

    /// <summary>
    /// Whether the fixture model listing endpoint fails.
    /// </summary>
    public bool FailModelListing { get; init; }

    /// <summary>
    /// Delay before returning model listing responses.
    /// </summary>
    public TimeSpan? ModelListingDelay { get; init; }

    /// <summary>
    /// Models exposed by the fixture model provider endpoint.
    /// </summary>
    public IReadOnlyCollection<OpenCodeFixtureModel> Models { get; init; } =
        Array.Empty<OpenCodeFixtureModel>();
}

/// <summary>
/// One model listed by the fixture's model provider endpoint through
/// OpenCodeFixtureServerOptions.Models, which is empty by default. As a record it compares by
/// value, but Input is compared by reference. Two models with the same IDs and equal input contents
/// held in different list instances are therefore not equal, so matching should share the list
/// instance or compare the IDs.
/// </summary>
public sealed record OpenCodeFixtureModel(
    string ProviderId,
    string ModelId,
    IReadOnlyList<string> Input);

/// <summary>
/// Deterministic form stream settings owned by the fixture server.
/// </summary>
public sealed class OpenCodeFixtureQuestionScript
{
    /// <summary>
    /// Ordered forms published by a leased prompt.
    /// </summary>
    public IReadOnlyList<OpenCodeFixtureForm> Forms { get; init; } =
    [
        new OpenCodeFixtureForm
        {
            // The default script is one form of kind "question" with a null SessionId, so it
            // blocks the leased prompt's own session. It has two fields in this order: "Color",
            // single-select over Red and Blue, and "Pets", multi-select over Cats and Dogs, so the
            // default covers both selection modes with 4 options in total. The initializer runs
            // for each instance, so every script gets its own list. Assigning Forms replaces the
            // whole default rather than adding to it.
            Fields =
            [
                new OpenCodeFixtureField(
                    "Color",
                    "Which color do you prefer?",
                    false,
                    ["Red", "Blue"]),
                new OpenCodeFixtureField(
                    "Pets",
                    "Which pets do you like?",
                    true,
                    ["Cats", "Dogs"]),
            ],
        },
    ];

    /// <summary>
    /// Publishes every replayed form before the first reply is processed.
    /// </summary>
    public bool PublishAllAtOnce { get; init; }

    /// <summary>
    /// Completes the prompt immediately after publication, without waiting for answers.
    /// </summary>
    public bool CompleteWithoutWaiting { get; init; }

    /// <summary>
    /// Leaves the prompt running indefinitely after form settlement.
    /// </summary>
    public bool StallAfterSettlement { get; init; }
}

/// <summary>
/// Deterministic steer behaviour owned by the fixture server.
/// </summary>
public sealed class OpenCodeFixtureSteerScript
{
    /// <summary>
    /// Time the run advances before its next step (queued steers land at this boundary).
    /// </summary>
    public TimeSpan StepDelay { get; init; } = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Delivers queued user messages at a step boundary.
    /// </summary>
    public bool DeliverSteers { get; init; } = true;

    /// <summary>
    /// Acknowledges a steer without ever delivering it.
    /// </summary>
    public bool RefuseSteers { get; init; }

    /// <summary>
    /// Fails the turn regardless of steering.
    /// </summary>
    public bool FailTurn { get; init; }

    /// <summary>
    /// Applies queued steers on their own message write without waiting for a step
    /// boundary.
    /// </summary>
    public bool DeliverSteersImmediately { get; init; }
}

/// <summary>
/// Deterministic child-session behaviour owned by the fixture server.
/// </summary>
public sealed class OpenCodeFixtureChildSessionScript
{
    /// <summary>
    /// Title reported on child session records and handoff tool states.
    /// </summary>
    public string ChildTitle { get; init; } = "count files";

    /// <summary>
    /// Text the child session emits (isolation markers live here).
    /// </summary>
    public string ChildText { get; init; } = "CHILD-ONLY-TEXT";

    /// <summary>
    /// Text the parent emits after the child settles.
    /// </summary>
    public string ParentText { get; init; } = "PARENT-READY";

    /// <summary>
    /// Leaves the child prompt running until it is interrupted.
    /// </summary>
    public bool ChildNeverEnds { get; init; }

    /// <summary>
    /// Time the child runs before settling.
    /// </summary>
    public TimeSpan ChildRunTime { get; init; } = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Interrupts the child when the returned child session is followed up.
    /// </summary>
    public bool ChildInterrupted { get; init; }

    /// <summary>
    /// Interrupting the parent leaves the child alive and still streaming.
    /// </summary>
    public bool ParentInterruptsWhileChildRuns { get; init; }

    /// <summary>
    /// Extra text delivered when the returned child session is followed up.
    /// </summary>
    public string? FollowUpText { get; init; }

    /// <summary>
    /// Whether that follow up reaches the child through its pending permission capability.
    /// </summary>
    public bool FollowUpQuestion { get; init; }

    /// <summary>
    /// Adds an event for a session that is not returned by the listing query.
    /// </summary>
    public bool IncludeForeignSession { get; init; } = true;
}

/// <summary>
/// A single deterministic OpenCode form.
/// </summary>
public sealed class OpenCodeFixtureForm
{
    /// <summary>
    /// Fields presented by the form.
    /// </summary>
    public IReadOnlyList<OpenCodeFixtureField> Fields { get; init; } =
        Array.Empty<OpenCodeFixtureField>();

    /// <summary>
    /// Form kind; approval kinds use OpenCode's reply and reject routes.
    /// </summary>
    public string Kind { get; init; } = "question";

    /// <summary>
    /// OpenCode session this form blocks; null targets the leased prompt's session.
    /// </summary>
    public string? SessionId { get; init; }
}

/// <summary>
/// A deterministic OpenCode form field.
/// </summary>
/// <param name="Header">Short field header.</param>
/// <param name="Question">Field prompt.</param>
/// <param name="MultiSelect">Whether multiple options are selectable.</param>
/// <param name="Options">Selectable option labels.</param>
public sealed record OpenCodeFixtureField(
    string Header,
    string Question,
    bool MultiSelect,
    IReadOnlyList<string> Options);
