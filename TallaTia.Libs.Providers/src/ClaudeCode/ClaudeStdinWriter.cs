using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.ClaudeCode;

/// <summary>
/// The single serialized write point for the child's stdin, shared by every writer of the run —
/// any interleaving would corrupt the byte stream.
/// </summary>
internal sealed class ClaudeStdinWriter
{
    private readonly ICliTransport _transport;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Action<CliMessage>? _onWrite;

    /// <summary>
    /// <paramref name="onWrite"/> is fired under the write gate before the message is handed to the child.
    /// </summary>
    public ClaudeStdinWriter(ICliTransport transport, Action<CliMessage>? onWrite = null)
    {
        _transport = transport;
        _onWrite = onWrite;
    }

    public async Task SendAsync(CliMessage message, CancellationToken cancellationToken)
    {
        // A cancelled wait throws before the gate is taken, so the finally never releases a slot
        // it does not hold.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs inside the gate, so logged messages appear in the same order they are written.
            _onWrite?.Invoke(message);
            // The caller's token also cancels an in-flight transport write; the gate is released
            // either way.
            await _transport.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
