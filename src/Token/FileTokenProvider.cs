/*
 * Issues and reads signed JWTs that carry a JSON payload. CreateToken stores the object id and the
 * serialized content as claims, signs them with HMAC-SHA256 using a key derived from the
 * configured key string, and sets issuer, audience and lifetime. GetTokenContent validates
 * signature, issuer, audience and lifetime against the same settings, then deserializes the
 * content claim. Both directions derive the key in the same way, so a token can only be read back
 * under the same configured key string.
 */
using Microsoft.IdentityModel.Tokens;
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.Common.Token;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GALREVAN.FileManagementService.Business.Token
{
    /// <summary>
    /// Payload shape for file tokens. The provider itself serializes whatever content type it is
    /// given.
    /// </summary>
    public class FileTokenContent
    {
        public Guid? ApplicationId { get; set; }
        public Guid FileId { get; set; }
        public Guid? UserId { get; set; }
    }

    public class FileTokenProvider : ITokenProvider
    {
        private const string ClaimObjectId = "ObjectId";
        private const string ClaimTokenContent = "TokenContent";
        private readonly TokenProviderSettings _tokenProviderSettings;

        public FileTokenProvider(TokenProviderSettings tokenProviderSettings)
        {
            _tokenProviderSettings = tokenProviderSettings;
        }

        public virtual string CreateToken<T>(TokenObject<T> tokenObject)
        {
            var claims = new[]  {
                    new Claim(ClaimObjectId, tokenObject.ObjectId.ToString()),
                    new Claim(ClaimTokenContent, JsonSerializer.Serialize(tokenObject.TokenContent))
                    };

            // Hook for subclasses to add claims before signing. The base implementation returns
            // the array unchanged.
            claims = AddInfoToTokenClaim(claims);

            var securityKey = BuildSecurityKey();
            var jwtTokenHandler = BuildTokenHandler();
            var signingCredentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

            // Without ValidTo, the token expires 15 minutes after its start. For example, a start
            // of 10:00 gives an expiry of 10:15.
            var validFrom = tokenObject.ValidFrom.HasValue ? tokenObject.ValidFrom.Value : DateTime.Now;

            var token = new JwtSecurityToken(
                _tokenProviderSettings.Issuer,
                _tokenProviderSettings.Audience,
                claims: claims,
                notBefore: tokenObject.ValidFrom.HasValue ? tokenObject.ValidFrom.Value : DateTime.Now,
                expires: tokenObject.ValidTo.HasValue
                    ? tokenObject.ValidTo.Value
                    : validFrom.AddMinutes(15),
                signingCredentials: signingCredentials
            );

            return jwtTokenHandler.WriteToken(token);
        }

        public virtual T GetTokenContent<T>(string token)
        {
            var securityKey = BuildSecurityKey();
            var jwtTokenHandler = BuildTokenHandler();

            jwtTokenHandler.ValidateToken(token, new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = _tokenProviderSettings.Issuer,
                ValidAudience = _tokenProviderSettings.Audience,
                IssuerSigningKey = securityKey
            }, out SecurityToken validatedToken);

            // After the handler's own validation, the issuer and the validity window are checked
            // again and reported through named token exceptions.
            if (validatedToken == null)
            {
                throw new TokenException("TokenInvalid");
            }

            if (validatedToken.Issuer != _tokenProviderSettings.Issuer)
            {
                throw new TokenException("TokenIssuerInvalid");
            }

            if (validatedToken.ValidFrom > DateTime.UtcNow || validatedToken.ValidTo < DateTime.UtcNow)
            {
                throw new TokenException("TokenExpired");
            }

            // The payload is read from the TokenContent claim written by CreateToken, so T must be
            // compatible with the type that was serialized.
            var securityTokenContent = jwtTokenHandler.ReadJwtToken(token);

            return JsonSerializer.Deserialize<T>(securityTokenContent.Claims.Where(x => x.Type == ClaimTokenContent).FirstOrDefault().Value);
        }

        protected virtual Claim[] AddInfoToTokenClaim(Claim[] claims)
        {
            return claims;
        }

        private SymmetricSecurityKey BuildSecurityKey()
        {
            // The configured string is hashed with SHA-256 and Base64-encoded. The UTF-8 bytes of
            // that 44-character text become the signing key, so a key string of any length yields
            // a key of the same size.
            var key = Generate256BitKeyFromString(_tokenProviderSettings.Key);
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
        }

        private JwtSecurityTokenHandler BuildTokenHandler()
        {
            return new JwtSecurityTokenHandler();
        }

        private string Generate256BitKeyFromString(string inputString)
        {
            using (var sha256 = SHA256.Create())
            {
                var inputStringBytes = Encoding.UTF8.GetBytes(inputString);

                return Convert.ToBase64String(sha256.ComputeHash(inputStringBytes));
            }
        }
    }
}
