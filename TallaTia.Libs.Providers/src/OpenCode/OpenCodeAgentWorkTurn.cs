using System;
using TallaTia.Libs.Core.AgentWork;

namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Host-owned projection target and wait policy for one OpenCode turn.
/// </summary>
/// <param name="Emit">Receives each complete snapshot.</param>
/// <param name="WaitTimeout">
/// Maximum time to wait for the active section to settle.
/// <see cref="System.Threading.Timeout.InfiniteTimeSpan"/> waits unboundedly.
/// </param>
/// <param name="SettleInterval">Quiet period confirmed before closing.</param>
public sealed record OpenCodeAgentWorkTurn(
    Action<AgentWorkSnapshot> Emit,
    TimeSpan WaitTimeout,
    TimeSpan SettleInterval)
{
    /// <summary>Validates caller-owned policy values.</summary>
    public void Validate() => ValidateTimeouts(WaitTimeout, SettleInterval);

    internal static void ValidateTimeouts(TimeSpan waitTimeout, TimeSpan settleInterval)
    {
        // InfiniteTimeSpan is -1 ms, so it has to be excluded before the non-positive check or it
        // would be rejected along with zero.
        if (waitTimeout != System.Threading.Timeout.InfiniteTimeSpan && waitTimeout <= TimeSpan.Zero)
        {
            // The parameter name reported is the option name a host sets, not this method's
            // argument name.
            throw new ArgumentOutOfRangeException(
                "AgentWorkWaitTimeout",
                waitTimeout,
                "AgentWorkWaitTimeout must be positive or Timeout.InfiniteTimeSpan.");
        }

        // Unlike the wait timeout, zero is allowed here to mean no quiet period, while infinite is
        // rejected because the turn would never close.
        if (settleInterval == System.Threading.Timeout.InfiniteTimeSpan ||
            settleInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                "AgentWorkSettleInterval",
                settleInterval,
                "AgentWorkSettleInterval must be zero or positive and finite.");
        }
    }
}
