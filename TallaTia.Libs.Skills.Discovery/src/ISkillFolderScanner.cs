/*
 * Contract for scanning one folder for skills, synchronously or as a cancellable task.
 */
namespace TallaTia.Libs.Skills.Discovery;

public interface ISkillFolderScanner
{
    SkillFolderScanResult Scan(string folderPath, CancellationToken cancellationToken = default);

    Task<SkillFolderScanResult> ScanAsync(string folderPath, CancellationToken cancellationToken = default);
}
