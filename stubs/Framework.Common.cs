// Stand-in for the maker's shared library GALREVAN.Framework.Common (paging, parsing, ids, object
// mapping and copying, settings, exceptions), written from its callers in src/.
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GALREVAN.Framework.Common
{
    /// <summary>One page of a list, with the figures of the whole list.</summary>
    public class Pagination<T>
    {
        public Pagination()
        {
        }

        public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content;
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
            NumberOfRecords = content?.Count() ?? 0;
            TotalPages = pageSize > 0 ? (int)Math.Ceiling(totalRecords / (double)pageSize) : 0;
        }

        public IEnumerable<T> Content { get; set; }

        public int CurrentPage { get; set; }

        public int PageSize { get; set; }

        public int NumberOfRecords { get; set; }

        public int TotalPages { get; set; }

        public int TotalRecords { get; set; }
    }

    public class PaginationRequest
    {
        public int? CurrentPage { get; set; }

        public int? PageSize { get; set; }

        /// <summary>Sort fields, e.g. "+Name,-CreatedOnDate".</summary>
        public string Sort { get; set; }

        public Guid? Id { get; set; }

        public IEnumerable<Guid> ListId { get; set; }

        public string FullTextSearch { get; set; }

        public IEnumerable<string> ListTextSearch { get; set; }
    }

    public static class GuidUtils
    {
        /// <summary>The same text always gives the same id (the first 16 bytes of its SHA-256 hash).</summary>
        public static Guid GenerateGuidFromString(string input)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input ?? string.Empty));
            return new Guid(hash.AsSpan(0, 16));
        }

        /// <summary>The id the text holds, or null.</summary>
        public static Guid? Parse(string input)
        {
            return Guid.TryParse(input, out var value) ? value : null;
        }
    }

    public static class Utils
    {
        /// <summary>The text with its accents dropped, e.g. "Tiếng Việt" gives "Tieng Viet".</summary>
        public static string RemoveVietnameseSign(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            var decomposed = input.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            var plain = decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
            return new string(plain.ToArray()).Normalize(NormalizationForm.FormC);
        }

        /// <summary>The text with only letters, digits, spaces, '.', '_' and '-' kept.</summary>
        public static string RemoveSpecialCharacters(string input)
        {
            return string.IsNullOrEmpty(input) ? input : Regex.Replace(input, @"[^\p{L}\p{Nd} ._-]", string.Empty);
        }
    }

    public static class NumberUtils
    {
        public static double? Parse(string input)
        {
            return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        }
    }

    public static class DateUtils
    {
        public static DateTime? Parse(string input)
        {
            return DateTime.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value) ? value : null;
        }
    }

    public static class AutoMapperUtils
    {
        /// <summary>Copies the readable properties of the source onto a new target's writable properties of the same name and type.</summary>
        public static TTarget AutoMap<TSource, TTarget>(TSource source) where TTarget : new()
        {
            if (source == null)
            {
                return default;
            }

            var target = new TTarget();
            foreach (var targetProperty in typeof(TTarget).GetProperties().Where(x => x.CanWrite && x.GetIndexParameters().Length == 0))
            {
                var sourceProperty = source.GetType().GetProperty(targetProperty.Name);
                if (sourceProperty == null || !sourceProperty.CanRead || sourceProperty.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var sourceType = Nullable.GetUnderlyingType(sourceProperty.PropertyType) ?? sourceProperty.PropertyType;
                var targetType = Nullable.GetUnderlyingType(targetProperty.PropertyType) ?? targetProperty.PropertyType;
                if (targetType.IsAssignableFrom(sourceType))
                {
                    targetProperty.SetValue(target, sourceProperty.GetValue(source));
                }
            }

            return target;
        }

        public static List<TTarget> AutoMap<TSource, TTarget>(IEnumerable<TSource> sources) where TTarget : new()
        {
            return sources?.Select(AutoMap<TSource, TTarget>).ToList();
        }

        public static Pagination<TTarget> AutoMap<TSource, TTarget>(Pagination<TSource> source) where TTarget : new()
        {
            if (source == null)
            {
                return null;
            }

            return new Pagination<TTarget>
            {
                Content = AutoMap<TSource, TTarget>(source.Content),
                CurrentPage = source.CurrentPage,
                PageSize = source.PageSize,
                NumberOfRecords = source.NumberOfRecords,
                TotalPages = source.TotalPages,
                TotalRecords = source.TotalRecords
            };
        }
    }

    public static class AutoMapperExtensions
    {
        public static TTarget AutoMap<TSource, TTarget>(this TSource source) where TTarget : new()
        {
            return AutoMapperUtils.AutoMap<TSource, TTarget>(source);
        }

        public static List<TTarget> AutoMap<TSource, TTarget>(this List<TSource> sources) where TTarget : new()
        {
            return AutoMapperUtils.AutoMap<TSource, TTarget>(sources);
        }

        public static Pagination<TTarget> AutoMap<TSource, TTarget>(this Pagination<TSource> source) where TTarget : new()
        {
            return AutoMapperUtils.AutoMap<TSource, TTarget>(source);
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>Runs the selector on each item in turn and keeps the results in order.</summary>
        public static async Task<IEnumerable<TResult>> SelectAsync<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            var results = new List<TResult>();
            foreach (var item in source)
            {
                results.Add(await selector(item));
            }

            return results;
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>A deep copy made through JSON.</summary>
        public static T Clone<T>(this T source)
        {
            return source == null ? default : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(source));
        }
    }

    public static class StringExtensions
    {
        /// <summary>A code made from a name: no accents, lower case, words joined by '-'.</summary>
        public static string ToUniqueName(this string input)
        {
            var plain = Utils.RemoveVietnameseSign(input).ToLowerInvariant();
            return Regex.Replace(plain, "[^a-z0-9]+", "-").Trim('-');
        }

        public static bool IsValidEmail(this string input)
        {
            return !string.IsNullOrWhiteSpace(input) && MailAddress.TryCreate(input, out var address) && address.Address == input;
        }

        public static bool IsValidUrl(this string input)
        {
            return Uri.TryCreate(input, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}

namespace GALREVAN.Framework.Common.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}

namespace GALREVAN.Framework.Common.Configs
{
    public class DBSettings
    {
        public string ApplicationId { get; set; }

        public string ConnectionString { get; set; }
    }

    public static class ConnectionResolver
    {
        /// <summary>The connection string of the application's entry, else the default's.</summary>
        public static string GetConnectionString(IEnumerable<DBSettings> dbSettings, DBSettings defaultDBSetting, string applicationId)
        {
            var setting = dbSettings?.FirstOrDefault(x => string.Equals(x.ApplicationId, applicationId, StringComparison.OrdinalIgnoreCase));
            return setting?.ConnectionString ?? defaultDBSetting?.ConnectionString;
        }
    }
}
