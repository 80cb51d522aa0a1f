// Stand-in for the maker's shared library GALREVAN.Framework.Common (token types), written from its callers in src/.
namespace GALREVAN.Framework.Common.Token
{
    /// <summary>Makes a signed token that carries a content object, and reads it back.</summary>
    public interface ITokenProvider
    {
        string CreateToken<T>(TokenObject<T> tokenObject);

        T GetTokenContent<T>(string token);
    }

    public class TokenObject<T>
    {
        public Guid ObjectId { get; set; }

        public T TokenContent { get; set; }

        public DateTime? ValidFrom { get; set; }

        public DateTime? ValidTo { get; set; }

        public DateTime? DateTimeExpired { get; set; }
    }

    public class TokenException : Exception
    {
        public TokenException(string message) : base(message)
        {
        }
    }
}

namespace GALREVAN.Framework.Common.Configs
{
    public class TokenProviderSettings
    {
        public string Issuer { get; set; }

        public string Audience { get; set; }

        public string Key { get; set; }
    }
}
