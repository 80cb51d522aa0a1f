/*
 * Issues and reads signed JWTs that carry an object id and a JSON-serialized payload for the
 * ITokenProvider contract. CreateToken builds two claims, lets subclasses extend them through
 * AddInfoToTokenClaim, and signs them with HMAC-SHA256. GetTokenContent validates the token
 * against the same settings, then turns the payload claim back into T. Both directions rebuild the
 * key from the shared settings, so a token only reads back when issuer, audience and key match.
 */
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.Common.Token;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.FileManagementService.Business.Files;

[Obsolete("Todo: remove this after upgrading to core 8.2.3 and above.")]
public class FakeTokenProvider : ITokenProvider
{
    private const string ClaimObjectId = "ObjectId";
    /// <summary>
    /// GetTokenContent finds the payload by this claim type, so it must match the one written in
    /// CreateToken.
    /// </summary>
    private const string ClaimTokenContent = "TokenContent";

    private readonly TokenProviderSettings _tokenProviderSettings;

    public FakeTokenProvider(TokenProviderSettings tokenProviderSettings)
    {
        _tokenProviderSettings = tokenProviderSettings;
    }

    public virtual string CreateToken<T>(TokenObject<T> tokenObject)
    {
        // Any T is stored as a single JSON string claim, so it must serialize and deserialize with
        // System.Text.Json.
        var claims = new[]
                     {
                         new Claim(ClaimObjectId, tokenObject.ObjectId.ToString()),
                         new Claim(ClaimTokenContent, JsonSerializer.Serialize(tokenObject.TokenContent))
                     };

        // Subclasses can append claims here before signing; the default returns the array
        // unchanged.
        claims = AddInfoToTokenClaim(claims);

        var securityKey = BuildSecurityKey();

        var tokenHandler = BuildTokenHandler();

        var signingCredentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

        // Not-before is the creation moment and expiry comes from the caller's DateTimeExpired.
        var securityToken = new JwtSecurityToken(_tokenProviderSettings.Issuer,
                                                 _tokenProviderSettings.Audience,
                                                 claims,
                                                 DateTime.Now,
                                                 tokenObject.DateTimeExpired,
                                                 signingCredentials);
        return tokenHandler.WriteToken(securityToken);
    }

    public virtual T GetTokenContent<T>(string token)
    {
        var securityKey = BuildSecurityKey();

        var handler = BuildTokenHandler();

        // ValidateToken throws when the signature, issuer, audience or lifetime fails.
        handler.ValidateToken(token,
                              new TokenValidationParameters
                              {
                                  ValidateIssuer = true,
                                  ValidateAudience = true,
                                  ValidateLifetime = true,
                                  ValidateIssuerSigningKey = true,
                                  ValidIssuer = _tokenProviderSettings.Issuer,
                                  ValidAudience = _tokenProviderSettings.Audience,
                                  IssuerSigningKey = securityKey
                              }, out var securityToken);
        if (securityToken == null)
        {
            throw new TokenException("TokenInvalid");
        }

        // These checks map failures to TokenException codes.
        if (securityToken.Issuer != _tokenProviderSettings.Issuer)
        {
            throw new TokenException("TokenIssuerInvalid");
        }

        if (securityToken.ValidFrom > DateTime.UtcNow || securityToken.ValidTo < DateTime.UtcNow)
        {
            throw new TokenException("TokenExpired");
        }

        // Reads the raw token again only to reach its claims; the first TokenContent claim is
        // deserialized into T.
        var userToken = handler.ReadJwtToken(token);
        return JsonSerializer.Deserialize<T>(userToken.Claims.Where(x => x.Type == ClaimTokenContent).FirstOrDefault().Value);
    }

    protected virtual Claim[] AddInfoToTokenClaim(Claim[] claims)
    {
        return claims;
    }

    private SymmetricSecurityKey BuildSecurityKey()
    {
        // The UTF-8 bytes of the configured Key serve as the HMAC key for both signing and
        // validation.
        return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_tokenProviderSettings.Key));
    }

    private JwtSecurityTokenHandler BuildTokenHandler()
    {
        return new JwtSecurityTokenHandler();
    }
}
