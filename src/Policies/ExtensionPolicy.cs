/*
 * Static checks on file names. GetSafeExtension returns the lowercased last extension or throws
 * SecurityException when there is none. HasDangerousDoubleExtension flags names whose earlier
 * parts contain a listed script or executable token.
 */
using System.IO;
using System.Linq;
using System.Security;

namespace GALREVAN.FileManagementService.Business.Policies;

public class ExtensionPolicy
{
    public static string GetSafeExtension(string fileName)
    {
        var ext = Path.GetExtension(fileName)?.ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(ext))
            throw new SecurityException("Invalid extension");

        return ext;
    }

    private static readonly string[] DangerousTokens = new[]
    {
        ".php", ".asp", ".aspx", ".jsp", ".exe", ".dll", ".js", ".sh", ".ps1"
    };

    public static bool HasDangerousDoubleExtension(string fileName)
    {
        var name = fileName.ToLowerInvariant();

        // For example, "photo.php.png" has two dots, so baseName becomes "photo.php", which
        // contains ".php", and the method returns true. "photo.png" returns false here.
        if (name.Count(c => c == '.') <= 1)
            return false;

        var baseName = name[..name.LastIndexOf('.')];

        return DangerousTokens.Any(t => baseName.Contains(t));
    }
}
