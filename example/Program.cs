using TallaTia.Libs.Core.Discovery;
using TallaTia.Libs.Core.Process;
using TallaTia.Libs.Skills.Discovery;

// A host's use of the library: `skills <folder>` or `discover <executable name>`.
if (args is ["skills", var folder])
{
    var result = await new SkillFolderScanner().ScanAsync(folder);
    if (!result.Succeeded)
    {
        Console.WriteLine($"scan failed: {result.Failure}");
        return 1;
    }

    foreach (var skill in result.Skills)
    {
        Console.WriteLine($"{skill.Slug}: name={skill.Name ?? "-"} description={skill.Description ?? "-"} loadable={skill.IsLoadable}");
        foreach (var problem in skill.Problems)
        {
            Console.WriteLine($"  {problem.Code}: {problem.Message}");
        }
    }

    Console.WriteLine(result.Truncated ? "(truncated)" : $"{result.Skills.Count} skill folder(s)");
    return 0;
}

if (args is ["discover", var name])
{
    var descriptor = new CliInstallDescriptor(name, [name]) { VersionArgumentSets = [["--version"]] };
    var found = await new CliDiscoveryService(new CliExecutableResolver(), new CliProcessManager()).DiscoverAsync(descriptor);
    Console.WriteLine(found.IsFound
        ? $"{found.ResolvedPath} source={found.Source} install={found.InstallKind} version={found.Version ?? "-"} failure={found.VersionFailure}"
        : $"not found: {found.NotFoundReason} (probed {found.ProbedLocations.Count} locations)");
    foreach (var shadowed in found.ShadowedInstalls)
    {
        Console.WriteLine($"  shadowed: {shadowed.Path} source={shadowed.Source} failure={shadowed.VersionFailure}");
    }

    return found.IsFound ? 0 : 1;
}

Console.WriteLine("usage: skills <folder> | discover <executable name>");
return 2;
