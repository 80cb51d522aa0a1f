namespace GALREVAN.FileManagementService.Common;

public static class FileUtils
{
    /// <summary>The name without any folder, e.g. "a/b/report.pdf" gives "report.pdf".</summary>
    public static string GetFileName(string fileName)
    {
        return Path.GetFileName(fileName?.Replace('\\', '/'));
    }

    /// <summary>The file's type, as its lower-case extension without the dot.</summary>
    public static string GetFileType(string fileName)
    {
        return Path.GetExtension(GetFileName(fileName))?.TrimStart('.').ToLowerInvariant();
    }
}
