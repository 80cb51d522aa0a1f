/*
 * Defines the fixed list of file types the service accepts. Each entry pairs a dot-prefixed
 * lowercase extension with its allowed MIME types and a signature validator that inspects the file
 * header. FileContentValidator turns this list into a case-insensitive lookup keyed by extension.
 * An extension missing here is rejected with FileTypeNotAllowed, and two entries with the same
 * extension would break that lookup.
 */
using GALREVAN.FileManagementService.Business.Models;
using GALREVAN.FileManagementService.Business.Validation.SignatureValidators;
using System.Collections.Generic;

namespace GALREVAN.FileManagementService.Business.StorageProviders.Configs;

public static class AllowedFileTypesRegistry
{
    /// <summary>
    /// Returns a new list, with new validator instances, on each call. It has eighteen entries:
    /// .jpg and .jpeg are separate keys sharing image/jpeg, and several extensions list more than
    /// one MIME type.
    /// </summary>
    public static IReadOnlyList<AllowedFileType> Build()
    {
        // To allow another type, add an entry with its extension including the leading dot. The
        // extension, not the MIME type, is the key the content check uses.
        return new List<AllowedFileType>
        {
            new() {
                // The validator chosen sets how strict the content check is. .txt and .d91 use
                // TextSignatureValidator(false), which accepts any header without a zero byte,
                // while .xml passes true and must also parse to its first element. .pdf requires
                // the %PDF- marker, and the image, Office, archive and media entries get
                // validators built from their extension string.
                Extension = ".jpg",
                MimeTypes = new[] { "image/jpeg" },
                SignatureValidator = new ImageSignatureValidator(".jpg")
            },

            new() {
                Extension = ".jpeg",
                MimeTypes = new[] { "image/jpeg" },
                SignatureValidator = new ImageSignatureValidator(".jpeg")
            },

            new() {
                Extension = ".png",
                MimeTypes = new[] { "image/png" },
                SignatureValidator = new ImageSignatureValidator(".png")
            },

            new() {
                Extension = ".gif",
                MimeTypes = new[] { "image/gif" },
                SignatureValidator = new ImageSignatureValidator(".gif")
            },

            new() {
                Extension = ".pdf",
                MimeTypes = new[] { "application/pdf" },
                SignatureValidator = new PdfSignatureValidator()
            },

            new() {
                Extension = ".docx",
                MimeTypes = new[] {
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
                },
                SignatureValidator = new OfficeSignatureValidator(".docx")
            },

            new() {
                Extension = ".xlsx",
                MimeTypes = new[] {
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                },
                SignatureValidator = new OfficeSignatureValidator(".xlsx")
            },

            new() {
                Extension = ".doc",
                MimeTypes = new[] { "application/msword" },
                SignatureValidator = new OfficeSignatureValidator(".doc")
            },

            new() {
                Extension = ".xls",
                MimeTypes = new[] { "application/vnd.ms-excel" },
                SignatureValidator = new OfficeSignatureValidator(".xls")
            },

            new() {
                Extension = ".txt",
                MimeTypes = new[] { "text/plain" },
                SignatureValidator = new TextSignatureValidator(false)
            },

            new() {
                Extension = ".d91",
                MimeTypes = new[] {
                    "application/octet-stream"
                },
                SignatureValidator = new TextSignatureValidator(false)
            },

            new() {
                Extension = ".xml",
                MimeTypes = new[] { "application/xml", "text/xml" },
                SignatureValidator = new TextSignatureValidator(true)
            },

            new() {
                Extension = ".zip",
                MimeTypes = new[] {
                    "application/zip",
                    "application/x-zip-compressed"
                },
                SignatureValidator = new ArchiveSignatureValidator(".zip")
            },

            new() {
                Extension = ".rar",
                MimeTypes = new[] {
                    "application/vnd.rar",
                    "application/x-rar-compressed"
                },
                SignatureValidator = new ArchiveSignatureValidator(".rar")
            },

            new() {
                Extension = ".mp3",
                MimeTypes = new[] { "audio/mpeg" },
                SignatureValidator = new MediaSignatureValidator(".mp3")
            },

            new() {
                Extension = ".mp4",
                MimeTypes = new[] { "video/mp4", "application/mp4" },
                SignatureValidator = new MediaSignatureValidator(".mp4")
            },

            new() {
                Extension = ".avi",
                MimeTypes = new[] { "video/x-msvideo" },
                SignatureValidator = new MediaSignatureValidator(".avi")
            },

            new() {
                Extension = ".mid",
                MimeTypes = new[] {
                    "audio/midi",
                    "audio/x-midi"
                },
                SignatureValidator = new MediaSignatureValidator(".mid")
            }
        };
    }
}
