/*
 * Checks that the token providers read back the FileTokenContent they put into a token and reject
 * tokens that are expired or were made with another key or issuer. No shared fixture is used; each
 * test builds its providers directly from TokenProviderSettings or from a minimal registration.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Files;
using GALREVAN.FileManagementService.Business.Token;
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.Common.Token;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Tests;

public class TokenProviderTests
{
    private static readonly TokenProviderSettings Settings = new() { Issuer = "issuer", Audience = "audience", Key = "key" };

    /// <summary>
    /// Without validTo the window bounds stay null and expiry is five minutes from local now; with
    /// validTo, ValidFrom is ten minutes earlier and expiry equals validTo.
    /// </summary>
    private static TokenObject<FileTokenContent> NewToken(DateTime? validTo = null) => new()
    {
        ObjectId = Guid.NewGuid(),
        ValidFrom = validTo?.AddMinutes(-10),
        ValidTo = validTo,
        DateTimeExpired = validTo ?? DateTime.Now.AddMinutes(5),
        TokenContent = new FileTokenContent { ApplicationId = Guid.NewGuid(), FileId = Guid.NewGuid(), UserId = Guid.NewGuid() }
    };

    [Fact]
    public void RegisteredProviderReadsBackTheContentItMade()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["TokenProviderSettings:Issuer"] = "issuer", ["TokenProviderSettings:Audience"] = "audience", ["TokenProviderSettings:Key"] = "key"
        }).Build();
        // Only the three token settings are supplied, which is enough for this resolution to
        // succeed.
        var provider = new ServiceCollection().AddFileManagementService(configuration).BuildServiceProvider().GetRequiredService<ITokenProvider>();
        var token = NewToken();

        var content = provider.GetTokenContent<FileTokenContent>(provider.CreateToken(token));

        Assert.IsType<FileTokenProvider>(provider);
        Assert.Equal(token.TokenContent.FileId, content.FileId);
        Assert.Equal(token.TokenContent.ApplicationId, content.ApplicationId);
        Assert.Equal(token.TokenContent.UserId, content.UserId);
    }

    [Fact]
    public void FileTokenProviderRefusesExpiredForeignKeyAndForeignIssuer()
    {
        var provider = new FileTokenProvider(Settings);

        // ValidTo six minutes in the past must make reading fail with the expiry exception.
        Assert.Throws<SecurityTokenExpiredException>(() => provider.GetTokenContent<FileTokenContent>(provider.CreateToken(NewToken(DateTime.UtcNow.AddMinutes(-6)))));

        var otherKey = new FileTokenProvider(new TokenProviderSettings { Issuer = "issuer", Audience = "audience", Key = "other" });
        // ThrowsAny also accepts exceptions derived from the named type, for a token signed with
        // the key "other".
        Assert.ThrowsAny<SecurityTokenSignatureKeyNotFoundException>(() => provider.GetTokenContent<FileTokenContent>(otherKey.CreateToken(NewToken())));

        var otherIssuer = new FileTokenProvider(new TokenProviderSettings { Issuer = "other", Audience = "audience", Key = "key" });
        // Key and audience match here, so only the issuer check can reject this token.
        Assert.Throws<SecurityTokenInvalidIssuerException>(() => provider.GetTokenContent<FileTokenContent>(otherIssuer.CreateToken(NewToken())));
    }

    [Fact]
    public void FakeTokenProviderReadsBackUntilItsExpiry()
    {
        var provider = new FakeTokenProvider(new TokenProviderSettings { Issuer = "issuer", Audience = "audience", Key = "a key of at least thirty-two bytes" });
        var token = NewToken();

        Assert.Equal(token.TokenContent.FileId, provider.GetTokenContent<FileTokenContent>(provider.CreateToken(token)).FileId);

        // Expiry one second ahead and a two-second sleep; this provider then fails with its own
        // TokenException whose message is "TokenExpired".
        token.DateTimeExpired = DateTime.Now.AddSeconds(1);
        var expiring = provider.CreateToken(token);
        Thread.Sleep(2000);
        Assert.Equal("TokenExpired", Assert.Throws<TokenException>(() => provider.GetTokenContent<FileTokenContent>(expiring)).Message);
    }
}
