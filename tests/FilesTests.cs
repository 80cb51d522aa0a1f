/*
 * Runs upload, storage-provider lookup, upload validation and download-link signing against
 * services taken from the shared ServicesFixture, which also supplies an FTP server and its local
 * folder. The upload case reads the stored bytes back from that folder. The validator cases check
 * each refusal by exception type and message for the fixture's application, and check that an
 * application with no settings of its own falls back to defaults. The link cases sign a token into
 * an unpublished file's link, cut it back out of the URL and read it with GetTokenContent,
 * covering the bound user and the expiry.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Files;
using GALREVAN.FileManagementService.Business.StorageProviders;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Token;
using Microsoft.AspNetCore.Http;

namespace Tests;

[Collection(nameof(ServicesFixture))]
public class FilesTests
{
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52 };
    /// <summary>
    /// A minimal ASCII PDF. It is reused as the body of fake.png and fake.docx, so that the content
    /// disagrees with the declared type.
    /// </summary>
    private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj\n<<>>\nendobj\n%%EOF");
    private readonly ServicesFixture _fixture;

    public FilesTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Headers is set before ContentType because the FormFile ContentType setter writes into
    /// Headers, and a FormFile built this way has none. The form field name is always "file".
    /// </summary>
    private static IFormFile FormFile(string name, byte[] content, string contentType) =>
        new FormFile(new MemoryStream(content), 0, content.Length, "file", name) { Headers = new HeaderDictionary(), ContentType = contentType };

    /// <summary>
    /// Builds a zip whose only entry is [Content_Types].xml, which the validator accepts as a docx
    /// below. The inner block disposes the writer and then the archive before ToArray, because
    /// ZipArchive writes the central directory on dispose. leaveOpen true keeps buffer readable
    /// after that.
    /// </summary>
    private static byte[] Docx()
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using var writer = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open());
            writer.Write("<Types/>");
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// The validator reads the application id from the request header through the accessor, and
    /// gets that application's limits from the fixture's IConfigurationResolver. So each test picks
    /// its rules only by the id it puts in the header.
    /// </summary>
    private FileValidator ValidatorForApplication(Guid applicationId)
    {
        var accessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
        accessor.HttpContext.Request.Headers[HttpRequestUtils.ApplicationIdHeader] = applicationId.ToString();
        return new FileValidator(_fixture.Get<GALREVAN.FileManagementService.StorageProviders.Business.IConfigurationResolver>(), accessor);
    }

    [Fact]
    public async Task UploadStoresTheBytesOnTheFtpServer()
    {
        var content = Encoding.UTF8.GetBytes("hello over ftp");
        var actor = new RequestUser { UserId = Guid.NewGuid(), UserName = "alice" };
        // The name contains accented letters and a space. The assertion below expects the stored
        // FileName "Baocao.txt", with the accents stripped and the space removed.
        var fileEntity = FormFile("Báo cáo.txt", content, "text/plain").ConvertIFormFileToFileEntity(ServicesFixture.ApplicationId, actor);

        var stored = await _fixture.Get<IFileUploadService>().UploadAsync(ServicesFixture.ApplicationId, fileEntity, FormFile("Báo cáo.txt", content, "text/plain"), actor);

        Assert.Equal("Baocao.txt", stored.FileMetadataObject.FileName);
        Assert.StartsWith("ftp://127.0.0.1:", stored.FileUrl);
        Assert.Contains(nameof(FtpStorageProvider), stored.StorageProvider);
        // Reads the file at FilePath under the fixture's FTP folder, which shows the bytes really
        // reached the server, not just the metadata.
        Assert.Equal(content, await File.ReadAllBytesAsync(Path.Combine(_fixture.FtpFolder, stored.FileMetadataObject.FilePath)));
        Assert.Equal(actor.UserId, stored.OwnerId);
    }

    [Fact]
    public void ProviderNameThatMatchesNothingIsRefused()
    {
        var resolver = _fixture.Get<IStorageProviderResolver>();

        // Any application id resolves to FtpStorageProvider in this fixture. A provider name that
        // matches nothing throws a plain Exception rather than falling back.
        Assert.IsType<FtpStorageProvider>(resolver.GetStorageProvider(Guid.NewGuid().ToString()));
        Assert.Throws<Exception>(() => resolver.GetStorageProviderByName("S3StorageProvider"));
    }

    [Fact]
    public async Task ValidatorAcceptsRealFilesOfAllowedTypes()
    {
        var validator = ValidatorForApplication(ServicesFixture.ApplicationId);

        Assert.True(await validator.IsValid(FormFile("image.png", Png, "image/png")));
        Assert.True(await validator.IsValid(FormFile("report.pdf", Pdf, "application/pdf")));
        Assert.True(await validator.IsValid(FormFile("letter.docx", Docx(), "application/vnd.openxmlformats-officedocument.wordprocessingml.document")));
        // The content type carries a charset parameter and is still accepted, so the type check
        // does not demand an exact string.
        Assert.True(await validator.IsValid(FormFile("notes.txt", Encoding.UTF8.GetBytes("plain text"), "text/plain; charset=utf-8")));
    }

    [Fact]
    public async Task ValidatorRefusesEachBrokenRule()
    {
        var validator = ValidatorForApplication(ServicesFixture.ApplicationId);

        // Empty content is refused with a SecurityException. Its message is not checked.
        await Assert.ThrowsAsync<SecurityException>(() => validator.ValidFile(FormFile("empty.png", Array.Empty<byte>(), "image/png")));
        // Refusals by configuration are ArgumentExceptions whose message starts with a key: gif is
        // not an allowed type, and 2000 bytes is over this application's size limit.
        Assert.StartsWith("AllowFileTypes", (await Assert.ThrowsAsync<ArgumentException>(() => validator.ValidFile(FormFile("image.gif", Encoding.ASCII.GetBytes("GIF89a"), "image/gif")))).Message);
        Assert.StartsWith("FileTooLarge", (await Assert.ThrowsAsync<ArgumentException>(() => validator.ValidFile(FormFile("big.txt", new byte[2000], "text/plain")))).Message);
        // A second extension hidden before .pdf is refused even though the content is a valid PDF.
        Assert.Equal("SuspiciousFileName", (await Assert.ThrowsAsync<SecurityException>(() => validator.ValidFile(FormFile("invoice.php.pdf", Pdf, "application/pdf")))).Message);
        // MimeTypeMismatch means the declared type disagrees with the extension.
        // InvalidFileContent, on the next line, means the name and type agree but the bytes do
        // not.
        Assert.Equal("MimeTypeMismatch", (await Assert.ThrowsAsync<SecurityException>(() => validator.ValidFile(FormFile("report.pdf", Pdf, "image/png")))).Message);
        Assert.Equal("InvalidFileContent", (await Assert.ThrowsAsync<SecurityException>(() => validator.ValidFile(FormFile("fake.png", Pdf, "image/png")))).Message);
        // IsValid reports the same refusals as false instead of throwing.
        Assert.False(await validator.IsValid(FormFile("fake.docx", Pdf, "application/vnd.openxmlformats-officedocument.wordprocessingml.document")));

        // An application without its own section takes the defaults: every type, up to 1 MiB.
        Assert.True(await ValidatorForApplication(Guid.NewGuid()).IsValid(FormFile("big.txt", Encoding.ASCII.GetBytes(new string('a', 2000)), "text/plain")));
    }

    [Fact]
    public async Task LinksArePlainWhenPublishedAndSignedOtherwise()
    {
        var generator = _fixture.Get<IFileUrlGenerator>();
        var request = new DefaultHttpContext().Request;
        request.Scheme = "https";
        request.Host = new HostString("backend.example");
        var published = new FileEntity { Id = Guid.NewGuid(), IsPublish = true, FileMetadataObject = new FileMetadata { AbsoluteUri = "https://cdn.example/a.png" } };
        var unpublished = new FileEntity { Id = Guid.NewGuid(), ApplicationId = ServicesFixture.ApplicationId, IsPublish = false };
        var owner = Guid.NewGuid();

        // A published file's link is its stored AbsoluteUri, returned unchanged.
        Assert.Equal("https://cdn.example/a.png", await generator.GenerateUrl(request, published, true));

        // The fixture's application builds links on its configured download address, not on the
        // request host, and the owner is bound into the token.
        var link = await generator.GenerateUrl(request, ServicesFixture.ApplicationId, unpublished, owner, DateTime.Now.AddMinutes(5), false);
        Assert.StartsWith("https://files.example/download?token=", link);
        // The token is everything after "token=", which is 6 characters long.
        var token = link[(link.IndexOf("token=") + 6)..];
        Assert.Equal(unpublished.Id, generator.GetTokenContent(token, owner).FileId);
        // Reading the token as any user other than the one bound to it fails with InvalidUser.
        Assert.Equal("InvalidUser", Assert.Throws<TokenException>(() => generator.GetTokenContent(token, Guid.NewGuid())).Message);

        var otherApplication = Guid.NewGuid();
        // For an application with no configured address, the last argument set to true builds an
        // absolute link from the request's scheme and host. Set to false, it returns only the
        // relative query "?token=...".
        Assert.StartsWith("https://backend.example/v1/download?token=", await generator.GenerateUrl(request, otherApplication, unpublished, null, null, true));
        Assert.StartsWith("?token=", await generator.GenerateUrl(request, otherApplication, unpublished, null, null, false));

        // The expiry is one second away, and the two-second sleep makes reading the token fail
        // with TokenExpired.
        var expiring = await generator.GenerateUrl(request, ServicesFixture.ApplicationId, unpublished, null, DateTime.Now.AddSeconds(1), false);
        Thread.Sleep(2000);
        Assert.Equal("TokenExpired", Assert.Throws<TokenException>(() => generator.GetTokenContent(expiring[(expiring.IndexOf("token=") + 6)..], null)).Message);
    }
}
