/*
 * Adapts a manager-owned CLI process to the Pi RPC transport: stdout is read one line at a time,
 * each stdin write becomes one newline-terminated, flushed line, and stderr is drained in the
 * background into a single string from the moment of construction. Stopping goes through the
 * process manager, while disposal goes straight to the handle.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TallaTia.Libs.Core.Process;

namespace TallaTia.Libs.Providers.Pi;

/// <summary>
/// Adapts TallaTia.Libs.Core's process, streams, and stderr task to Pi's RPC transport.
/// </summary>
internal sealed class PiRpcProcessHandle : IPiRpcProcess, IAsyncDisposable
{
    private readonly CliProcessManager _processManager;
    private readonly CliProcessHandle _handle;

    /// <summary>Creates a transport adapter over a manager-owned Pi CLI process.</summary>
    public PiRpcProcessHandle(CliProcessManager processManager, CliProcessHandle handle)
    {
        _processManager = processManager;
        _handle = handle;
        // Draining starts here and runs alongside stdout reading, so the task completes only when
        // stderr reaches end of stream or stops being readable.
        StandardError = ReadToEndAsync(handle.StandardError);
    }

    /// <inheritdoc />
    public Task<string> StandardError { get; }

    /// <inheritdoc />
    public ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken)
        => _handle.StandardOutput.ReadLineAsync(cancellationToken);

    /// <inheritdoc />
    public async ValueTask WriteLineAsync(string line, CancellationToken cancellationToken)
    {
        var writer = _handle.StandardInput;
        await writer.WriteAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
        // The newline is written on its own, so each call emits exactly one JSONL frame; the flush
        // then pushes that frame out of the writer's buffer before the call returns.
        await writer.WriteAsync("\n".AsMemory(), cancellationToken).ConfigureAwait(false);
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void CloseInput()
    {
        try
        {
            _handle.StandardInput.Close();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Provider cleanup already decided to stop the process; a failed close cannot change that.
        }
    }

    /// <inheritdoc />
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken)
    {
        await _handle.Process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // ExitCode is read only after the wait finishes; if cancellation fires first, the wait
        // throws and no code is returned.
        return _handle.Process.ExitCode;
    }

    /// <inheritdoc />
    public Task StopAsync() => _processManager.StopAsync(_handle, CancellationToken.None);

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _handle.DisposeAsync();

    private static async Task<string> ReadToEndAsync(System.IO.StreamReader reader)
    {
        var buffer = new char[1024];
        var builder = new StringBuilder();
        try
        {
            while (true)
            {
                // A zero count means end of stream; otherwise up to 1024 characters per read are
                // appended.
                var count = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
                if (count <= 0)
                {
                    break;
                }

                builder.Append(buffer, 0, count);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The process exit handles remain authoritative if stderr stops being readable.
        }

        // Returns whatever was collected, which is possibly partial or empty if reading failed
        // partway.
        return builder.ToString();
    }
}
