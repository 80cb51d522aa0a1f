/*
 * Accepts a content type only when the extension is a key in the given mapping and the type, with
 * anything after ';' dropped, equals one of that key's MIME types ignoring case. A blank content
 * type or an unknown extension returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.FileManagementService.Business.Policies;

public class MimeTypePolicy
{
    public static bool IsAllowed(
        string extension,
        string contentType,
        IReadOnlyDictionary<string, string[]> mapping)
    {
        if (string.IsNullOrWhiteSpace(contentType))
            return false;

        if (!mapping.TryGetValue(extension, out var allowedMimes))
            return false;

        // remove charset e.g. text/plain; charset=utf-8
        var normalized = contentType.Split(';', 2)[0];

        return allowedMimes.Any(m =>
            m.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }
}
