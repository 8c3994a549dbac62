/*
 * Carries a steer's id and final outcome, which CopilotRunSteering.Report raises through
 * OutcomeObserved.
 */
using System;

namespace TallaTia.Libs.Providers.Copilot;

public sealed class CopilotSteerOutcomeEventArgs : EventArgs
{
    public CopilotSteerOutcomeEventArgs(string steerId, CopilotSteerOutcome outcome)
    {
        SteerId = steerId;
        Outcome = outcome;
    }

    /// <summary>
    /// The id the caller passed to SteerAsync, used to match the verdict to its steer.
    /// </summary>
    public string SteerId { get; }

    public CopilotSteerOutcome Outcome { get; }
}
