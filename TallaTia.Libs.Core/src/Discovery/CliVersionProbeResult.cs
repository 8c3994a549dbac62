/*
 * Holds a probed CLI version, possibly null, with a failure value.
 */
namespace TallaTia.Libs.Core.Discovery;

public sealed record CliVersionProbeResult(
    string? Version,
    CliVersionProbeFailure Failure);
