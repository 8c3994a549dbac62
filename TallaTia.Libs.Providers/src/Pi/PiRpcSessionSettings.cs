/*
 * Groups one session's options into a positional record: an optional session ID and working
 * directory, an async callback that answers user-input requests, timeouts, and optional steering
 * and images.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TallaTia.Libs.Providers.Pi;

/// <summary>
/// Generated record equality compares the Images list by reference, so two settings holding
/// separate lists with equal contents are not equal.
/// </summary>
internal sealed record PiRpcSessionSettings(
    string? RequestedSessionId,
    string? WorkingDirectory,
    Func<PiUserInputRequest, CancellationToken, Task<PiUserInputResponse>> UserInputHandler,
    TimeSpan QuestionTimeout,
    TimeSpan ExitTimeout,
    PiRunSteering? Steering = null,
    TimeSpan? SteerDeliveryTimeout = null,
    IReadOnlyList<PiImageAttachment>? Images = null);
