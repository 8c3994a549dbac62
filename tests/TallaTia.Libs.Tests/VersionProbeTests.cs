/*
 * Runs small shell scripts through CliVersionProbe to check which version string it extracts and
 * which failure code it returns when none is found. The scripts are written with the user execute
 * bit, so these tests need a Unix shell.
 */
using TallaTia.Libs.Core.Discovery;
using TallaTia.Libs.Core.Process;

namespace TallaTia.Libs.Tests;

public sealed class VersionProbeTests
{
    [Fact]
    public async Task ProbeReadsTheVersionOfTheFirstArgumentSetThatGivesOne()
    {
        using var folder = new TempFolder();
        // The script exits 1 for "version", so the probe must fall through to the second argument
        // set; it expects the version from the second output line, with prerelease and build parts
        // kept and the leading "v" dropped.
        var script = folder.Script("tool", "if [ \"$1\" = --version ]; then echo \"Node.js v22.1.0\"; echo \"tool v1.0.5-beta.2+abc\"; else exit 1; fi");

        var result = await new CliVersionProbe().ProbeVersionAsync(script, [["version"], ["--version"]]);

        Assert.Equal(new CliVersionProbeResult("1.0.5-beta.2+abc", CliVersionProbeFailure.None), result);
    }

    [Theory]
    [InlineData("sleep 5", CliVersionProbeFailure.TimedOut)]
    [InlineData("echo 1.2.3; exit 3", CliVersionProbeFailure.CommandFailed)]
    [InlineData("echo usage: tool", CliVersionProbeFailure.InvalidOutput)]
    [InlineData("echo Error: 1.2.3 >&2", CliVersionProbeFailure.InvalidOutput)]
    public async Task ProbeReportsWhyItFoundNoVersion(string body, CliVersionProbeFailure failure)
    {
        using var folder = new TempFolder();
        var script = folder.Script("tool", body);
        // A 300 ms timeout ends "sleep 5" long before it finishes.
        var probe = new CliVersionProbe(new CliProcessManager(), TimeSpan.FromMilliseconds(300));

        var result = await probe.ProbeVersionAsync(script, [["--version"]]);

        Assert.Equal(new CliVersionProbeResult(null, failure), result);
    }

    [Fact]
    public async Task AProgramThatCannotStartIsAStartFailure()
    {
        using var folder = new TempFolder();
        // Written without the execute bit, so the process cannot be started at all.
        var notExecutable = folder.Write("tool", "echo 1.0.0");

        var result = await new CliVersionProbe().ProbeVersionAsync(notExecutable, [["--version"]]);

        Assert.Equal(CliVersionProbeFailure.ProcessStartFailed, result.Failure);
    }
}
