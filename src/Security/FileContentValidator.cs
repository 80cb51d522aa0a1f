/*
 * Checks an uploaded file's extension against an allow-list built once from
 * AllowedFileTypesRegistry. It then reads a header from the file and passes it to that type's
 * signature validator. It throws a SecurityException with a reason code when either check fails.
 */
using Microsoft.AspNetCore.Http;
using GALREVAN.FileManagementService.Business.Models;
using GALREVAN.FileManagementService.Business.StorageProviders.Configs;
using GALREVAN.FileManagementService.Business.Validation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GALREVAN.FileManagementService.Business.Security;

internal static class FileContentValidator
{
    private const int HeaderReadBytes = 4096;

    /// <summary>
    /// Keys ignore case, so ".JPG" finds the ".jpg" entry. A duplicate extension in the registry
    /// would make ToDictionary throw while this static field is initialised.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AllowedFileType> AllowedTypes =
        AllowedFileTypesRegistry.Build().ToDictionary(x => x.Extension, 
        StringComparer.OrdinalIgnoreCase);

    public static async Task ValidateAsync(
        IFormFile file,
        string extension,
        CancellationToken ct = default)
    {
        // strict allow-list 
        if (!AllowedTypes.TryGetValue(extension, out var allowedType))
            throw new SecurityException("FileTypeNotAllowed");

        // Requests a 4096-byte header, which is the only part of the file the signature validator
        // sees.
        var header = await FileHeaderReader.ReadAsync(file, HeaderReadBytes, ct);

        if (!allowedType.SignatureValidator.IsValid(header))
            throw new SecurityException("InvalidFileContent");
    }
}
