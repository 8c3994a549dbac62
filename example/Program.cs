using TallaTia.Libs.Skills.Discovery;

// A host's use of the library: `skills <folder>`.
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

Console.WriteLine("usage: skills <folder>");
return 2;
