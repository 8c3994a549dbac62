/*
 * Runs CliDiscoveryService end to end against real shell scripts written into a temporary folder.
 * PATH and other variables come through CliDiscoveryOptions, not the process environment. The
 * tests pin the candidate order (configured path, agent CLI folder, PATH entries in order,
 * install-strategy folders), how duplicate folders collapse, which candidate wins once version
 * probing runs, how the install kind is inferred, and how Windows treats command scripts versus
 * packaged native binaries. The helpers at the end build descriptors and services;
 * DiscoverOnWindows injects a platform function so the Windows rules run on any host.
 */
using TallaTia.Libs.Core.Discovery;
using TallaTia.Libs.Core.Process;

namespace TallaTia.Libs.Tests;

public sealed class DiscoveryTests
{
    /// <summary>
    /// Every script is written under this name, so the test descriptor's single executable name
    /// matches it.
    /// </summary>
    private const string Tool = "tallatia-test-tool";

    [Fact]
    public async Task DiscoverFindsAScriptOnThePathWithItsVersion()
    {
        using var folder = new TempFolder();
        // The script prints text around the version, and the expected "2.3.4" shows the version is
        // pulled out of "tool v2.3.4".
        var script = folder.Script($"bin/{Tool}", "echo \"tool v2.3.4\"");

        var result = await Discover(Descriptor(), Path.Combine(folder.Path, "bin"));

        Assert.True(result.IsFound);
        Assert.Equal(script, result.ResolvedPath);
        Assert.Equal(CliDiscoverySource.Path, result.Source);
        Assert.Equal("2.3.4", result.Version);
        Assert.Equal(CliVersionProbeFailure.None, result.VersionFailure);
        Assert.Empty(result.ShadowedInstalls);
    }

    [Fact]
    public async Task AMissingToolIsNotFoundWithTheProbedLocations()
    {
        using var folder = new TempFolder();

        var result = await Discover(Descriptor(), folder.Path);

        Assert.False(result.IsFound);
        Assert.Equal(CliExecutableNotFoundReason.NotFound, result.NotFoundReason);
        Assert.Contains(Path.Combine(folder.Path, Tool), result.ProbedLocations);
        // The not-found result lists both the PATH folder and the current directory among the
        // places it looked.
        Assert.Contains(Path.Combine(Directory.GetCurrentDirectory(), Tool), result.ProbedLocations);
    }

    [Fact]
    public async Task AConfiguredPathComesFirstAndKeepsItsSource()
    {
        using var folder = new TempFolder();
        var configured = folder.Script($"own/{Tool}", "echo 1.0.0");
        var onPath = folder.Script($"bin/{Tool}", "echo 2.0.0");

        // With verification on, the configured script is probed first and its 1.0.0 wins. The PATH
        // copy is kept as a shadowed install, not dropped, and the configured path heads the
        // probed list.
        var result = await Discover(Descriptor(), Path.Combine(folder.Path, "bin"), configured);

        Assert.Equal((configured, CliDiscoverySource.Configured, "1.0.0"), (result.ResolvedPath, result.Source, result.Version));
        Assert.Equal(onPath, Assert.Single(result.ShadowedInstalls).Path);
        Assert.Equal(configured, result.ProbedLocations[0]);
    }

    [Fact]
    public async Task SearchPathOrderIsKeptAndDuplicatesCollapse()
    {
        using var folder = new TempFolder();
        var first = folder.Script($"b/{Tool}", "echo 1.0.0");
        var second = folder.Script($"a/{Tool}", "echo 2.0.0");
        var b = Path.Combine(folder.Path, "b");

        // PATH lists b, then a, then b again with a trailing slash. The third entry collapses into
        // the first, so only a's script is shadowed and b's still wins.
        var result = await Discover(Descriptor(), string.Join(Path.PathSeparator, b, Path.Combine(folder.Path, "a"), b + "/"), verify: false);

        Assert.Equal(first, result.ResolvedPath);
        Assert.Equal([second], result.ShadowedInstalls.Select(shadowed => shadowed.Path));
    }

    [Fact]
    public async Task AgentCliPathHitsAreTaggedOnlyInItsOwnFolders()
    {
        using var folder = new TempFolder();
        var agent = folder.Script($"agent/{Tool}", "echo 1.0.0");
        var nested = folder.Script($"agent/sub/{Tool}", "echo 1.0.0");
        // PATH points only at the nested folder, yet the hit in the agent folder itself wins and
        // is tagged AgentCliPath. The nested script, found through PATH, keeps the Path tag even
        // though it sits under the agent folder.
        var environment = new Dictionary<string, string?>
        {
            ["PATH"] = Path.Combine(folder.Path, "agent", "sub"),
            ["TALLATIA_AGENT_CLI_PATH"] = Path.Combine(folder.Path, "agent"),
        };

        var result = await Service().DiscoverAsync(Descriptor(), new CliDiscoveryOptions { EnvironmentVariables = environment, VerifyVersion = false });

        Assert.Equal((agent, CliDiscoverySource.AgentCliPath), (result.ResolvedPath, result.Source));
        Assert.Equal((nested, CliDiscoverySource.Path), (result.ShadowedInstalls[0].Path, result.ShadowedInstalls[0].Source));
    }

    [Fact]
    public async Task StrategyFoldersAreSearchedAndClassifyTheInstall()
    {
        using var folder = new TempFolder();
        var wellKnown = folder.Script($".tools/npm/{Tool}", "echo 1.0.0");
        // "~" expands from HOME in the supplied variables. "%MISSING%/x" names an unset variable
        // and must be skipped without breaking the search.
        var descriptor = Descriptor() with
        {
            InstallStrategies = [new CliInstallStrategy(CliInstallKind.Npm, CliPlatform.Linux | CliPlatform.MacOS, ["~/.tools/npm", "%MISSING%/x"], false)],
        };
        var environment = new Dictionary<string, string?> { ["PATH"] = folder.Path, ["HOME"] = folder.Path };

        var result = await Service().DiscoverAsync(descriptor, new CliDiscoveryOptions { EnvironmentVariables = environment, VerifyVersion = false });

        Assert.Equal((wellKnown, CliDiscoverySource.WellKnownLocation, CliInstallKind.Npm), (result.ResolvedPath, result.Source, result.InstallKind));
        Assert.Contains(wellKnown, result.ProbedLocations);
    }

    [Fact]
    public async Task ALinkIntoNodeModulesIsAnNpmInstall()
    {
        using var folder = new TempFolder();
        // The PATH entry is a symlink into lib/node_modules/@acme/tool. The strategy folder does
        // not exist, so the Npm kind has to come from following the link, while the resolved path
        // stays the link itself.
        var target = folder.Script($"lib/node_modules/@acme/tool/bin/{Tool}.js", "echo 1.0.0");
        Directory.CreateDirectory(Path.Combine(folder.Path, "bin"));
        var link = Path.Combine(folder.Path, "bin", Tool);
        File.CreateSymbolicLink(link, target);
        var descriptor = Descriptor() with
        {
            NpmPackage = "@acme/tool",
            InstallStrategies = [new CliInstallStrategy(CliInstallKind.Npm, CliPlatform.Linux, ["/nonexistent/npm"], false)],
        };

        var result = await Discover(descriptor, Path.Combine(folder.Path, "bin"), verify: false);

        Assert.Equal((link, CliInstallKind.Npm), (result.ResolvedPath, result.InstallKind));
    }

    [Fact]
    public async Task TheFirstCandidateWithAVersionWinsAndTheOthersAreShadowed()
    {
        using var folder = new TempFolder();
        // Script a exits with code 2, b prints 3.1.0, and c is never run because b already gave a
        // version. That is why c's shadowed entry has a null failure.
        var failing = folder.Script($"a/{Tool}", "exit 2");
        var working = folder.Script($"b/{Tool}", "echo 3.1.0");
        var unprobed = folder.Script($"c/{Tool}", "echo 4.0.0");
        var path = string.Join(Path.PathSeparator, new[] { "a", "b", "c" }.Select(name => Path.Combine(folder.Path, name)));

        var result = await Discover(Descriptor(), path);

        Assert.Equal((working, "3.1.0"), (result.ResolvedPath, result.Version));
        Assert.Equal(
            [new CliShadowedInstall(failing, CliDiscoverySource.Path, CliInstallKind.Unknown, CliVersionProbeFailure.CommandFailed),
             new CliShadowedInstall(unprobed, CliDiscoverySource.Path, CliInstallKind.Unknown, null)],
            result.ShadowedInstalls);
    }

    [Fact]
    public async Task WhenNoCandidateGivesAVersionTheFirstWinsWithItsOwnFailure()
    {
        using var folder = new TempFolder();
        var first = folder.Script($"a/{Tool}", "exit 2");
        folder.Script($"b/{Tool}", "echo no version here");

        // Neither script yields a version, so the first candidate wins with its own CommandFailed.
        // The second is shadowed with InvalidOutput because its output held no version.
        var result = await Discover(Descriptor(), $"{folder.Path}/a{Path.PathSeparator}{folder.Path}/b");

        Assert.Equal((first, null, CliVersionProbeFailure.CommandFailed), (result.ResolvedPath, result.Version, result.VersionFailure));
        Assert.Equal(CliVersionProbeFailure.InvalidOutput, Assert.Single(result.ShadowedInstalls).VersionFailure);
    }

    [Fact]
    public async Task KiroKeepsOnlyItsOwnExecutables()
    {
        using var folder = new TempFolder();
        folder.Script("kiro", "echo 1.0.0");
        var cli = folder.Script("kiro-cli", "echo 1.0.0");

        // Both names are on the descriptor, but only kiro-cli is kept; the kiro script is not even
        // listed as shadowed.
        var result = await Discover(new CliInstallDescriptor("Kiro", ["kiro", "kiro-cli"]), folder.Path, verify: false);

        Assert.Equal(cli, result.ResolvedPath);
        Assert.Empty(result.ShadowedInstalls);
    }

    [Fact]
    public async Task CopilotMovesItsOwnExecutableFirstUnlessAPathIsConfigured()
    {
        using var folder = new TempFolder();
        var wrapper = folder.Script("gh-launcher", "echo 1.0.0");
        var copilot = folder.Script("copilot", "echo 1.0.0");
        var descriptor = new CliInstallDescriptor("Copilot", ["gh-launcher", "copilot"]);

        // Without a configured path, copilot moves ahead of gh-launcher and the launcher is
        // shadowed. A configured path pointing at the launcher still wins.
        var preferred = await Discover(descriptor, folder.Path, verify: false);
        var configured = await Discover(descriptor, folder.Path, wrapper, verify: false);

        Assert.Equal(copilot, preferred.ResolvedPath);
        Assert.Equal(wrapper, Assert.Single(preferred.ShadowedInstalls).Path);
        Assert.Equal(wrapper, configured.ResolvedPath);
    }

    [Fact]
    public async Task OnWindowsRequireNativeDropsScriptsAndAddsTheirPackagedBinary()
    {
        using var folder = new TempFolder();
        var script = folder.Script("npm/tool.cmd", "exit 0");
        var packaged = folder.Script("npm/node_modules/@acme/tool-win32-x64/tool.exe", "exit 0");
        var descriptor = WindowsDescriptor(CliWindowsExecutablePolicy.RequireNative);

        var result = await DiscoverOnWindows(descriptor, Path.Combine(folder.Path, "npm"));
        var noLayout = await DiscoverOnWindows(descriptor with { PackagedBinaryLayout = null }, Path.Combine(folder.Path, "npm"));

        Assert.Equal((packaged, CliDiscoverySource.Path, CliInstallKind.Npm), (result.ResolvedPath, result.Source, result.InstallKind));
        Assert.Equal([script], result.SkippedCommandScripts);
        Assert.Empty(result.ShadowedInstalls);
        Assert.False(noLayout.IsFound);
        Assert.Equal(CliExecutableNotFoundReason.OnlyCommandScriptsFound, noLayout.NotFoundReason);
        Assert.Equal([script], noLayout.SkippedCommandScripts);
    }

    [Fact]
    public async Task OnWindowsPreferNativePutsThePackagedBinaryAheadOfItsScript()
    {
        using var folder = new TempFolder();
        var script = folder.Script("npm/tool.cmd", "exit 0");
        var packaged = folder.Script("npm/node_modules/@acme/tool-win32-x64/tool.exe", "exit 0");

        // PreferNative keeps the script as a candidate but puts the packaged exe ahead of it, so
        // nothing counts as skipped.
        var result = await DiscoverOnWindows(WindowsDescriptor(CliWindowsExecutablePolicy.PreferNative), Path.Combine(folder.Path, "npm"));

        Assert.Equal(packaged, result.ResolvedPath);
        Assert.Equal(script, Assert.Single(result.ShadowedInstalls).Path);
        Assert.Empty(result.SkippedCommandScripts);
    }

    /// <summary>
    /// Version probing runs the tool with the single argument set "--version".
    /// </summary>
    private static CliInstallDescriptor Descriptor() =>
        new("Test", [Tool]) { VersionArgumentSets = [["--version"]] };

    private static CliInstallDescriptor WindowsDescriptor(CliWindowsExecutablePolicy policy) =>
        new("Tool", ["tool.cmd"])
        {
            WindowsExecutablePolicy = policy,
            PackagedBinaryLayout = new CliPackagedBinaryLayout([new CliPackagedBinaryTarget("@acme/tool-win32-x64", "tool.exe")]),
        };

    private static CliDiscoveryService Service() => new(new CliExecutableResolver(), new CliProcessManager());

    private static Task<CliDiscoveryResult> Discover(CliInstallDescriptor descriptor, string path, string? configured = null, bool verify = true) =>
        Service().DiscoverAsync(descriptor, new CliDiscoveryOptions
        {
            EnvironmentVariables = new Dictionary<string, string?> { ["PATH"] = path },
            ConfiguredExecutablePath = configured,
            VerifyVersion = verify,
        });

    /// <summary>
    /// The last constructor argument makes the service treat the host as Windows whatever it runs
    /// on.
    /// </summary>
    private static Task<CliDiscoveryResult> DiscoverOnWindows(CliInstallDescriptor descriptor, string path) =>
        new CliDiscoveryService(new CliExecutableResolver(), new CliProcessManager(), null, () => CliPlatform.Windows)
            .DiscoverAsync(descriptor, new CliDiscoveryOptions
            {
                EnvironmentVariables = new Dictionary<string, string?> { ["PATH"] = path },
                VerifyVersion = false,
            });
}
