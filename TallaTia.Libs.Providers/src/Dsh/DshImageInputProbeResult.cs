/*
 * Pairs an image-input state with an optional explanatory reason.
 */
namespace TallaTia.Libs.Providers.Dsh;

public sealed record DshImageInputProbeResult(DshImageInputState State, string? Reason);
