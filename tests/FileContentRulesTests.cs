using System.Text;
using GALREVAN.FileManagementService.Business.Policies;
using GALREVAN.FileManagementService.Business.StorageProviders.Configs;
using GALREVAN.FileManagementService.Business.Validation;
using Microsoft.AspNetCore.Http;

namespace Tests;

public class FileContentRulesTests
{
    private static readonly Dictionary<string, string[]> TrustedTypes = AllowedFileTypesRegistry.Build()
        .ToDictionary(x => x.Extension, x => x.MimeTypes, StringComparer.OrdinalIgnoreCase);

    private static IFormFile FormFile(string name, byte[] content) =>
        new FormFile(new MemoryStream(content), 0, content.Length, "file", name);

    [Fact]
    public void DeclaredTypeMustMatchTheExtension()
    {
        Assert.True(MimeTypePolicy.IsAllowed(".pdf", "application/pdf", TrustedTypes));
        Assert.True(MimeTypePolicy.IsAllowed(".txt", "text/plain; charset=utf-8", TrustedTypes));
        Assert.False(MimeTypePolicy.IsAllowed(".pdf", "image/png", TrustedTypes));
        Assert.False(MimeTypePolicy.IsAllowed(".exe", "application/octet-stream", TrustedTypes));
        Assert.False(MimeTypePolicy.IsAllowed(".pdf", "", TrustedTypes));
    }

    [Fact]
    public void DangerousDoubleExtensionIsFlagged()
    {
        Assert.True(ExtensionPolicy.HasDangerousDoubleExtension("report.php.pdf"));
        Assert.False(ExtensionPolicy.HasDangerousDoubleExtension("report.final.pdf"));
        Assert.False(ExtensionPolicy.HasDangerousDoubleExtension("report.pdf"));
        Assert.Equal(".pdf", ExtensionPolicy.GetSafeExtension("Report.PDF"));
        Assert.Throws<System.Security.SecurityException>(() => ExtensionPolicy.GetSafeExtension("report"));
    }

    [Fact]
    public async Task HeaderMustMatchTheType()
    {
        var registry = AllowedFileTypesRegistry.Build().ToDictionary(x => x.Extension);
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D };
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n%\u00e2\u00e3\n1 0 obj");

        var pngHeader = await FileHeaderReader.ReadAsync(FormFile("a.png", png), 4096, default);
        var pdfHeader = await FileHeaderReader.ReadAsync(FormFile("a.pdf", pdf), 4096, default);

        Assert.True(registry[".png"].SignatureValidator.IsValid(pngHeader));
        Assert.False(registry[".png"].SignatureValidator.IsValid(pdfHeader));
        Assert.True(registry[".pdf"].SignatureValidator.IsValid(pdfHeader));
        Assert.False(registry[".docx"].SignatureValidator.IsValid(pdfHeader));
        Assert.False(registry[".txt"].SignatureValidator.IsValid(png));
        Assert.False(registry[".png"].SignatureValidator.IsValid(await FileHeaderReader.ReadAsync(FormFile("a.png", []), 4096, default)));
    }
}
