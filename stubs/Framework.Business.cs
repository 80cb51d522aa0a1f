// Stand-in for the maker's shared library GALREVAN.Framework.Business (the requesting user, sort
// input, metadata queries), written from its callers in src/.
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.Framework.Business
{
    /// <summary>The user a request is made for, as the sign-in service describes it.</summary>
    public class RequestUser
    {
        public Guid UserId { get; set; }

        public string UserName { get; set; }

        public string Avatar { get; set; }

        public bool IsSuperUser { get; set; }

        public List<string> ListRoles { get; set; } = new List<string>();

        /// <summary>Rights granted to the user, as hexadecimal codes.</summary>
        public List<string> ListRights { get; set; } = new List<string>();

        public bool ContainsRight(string right)
        {
            return ListRights != null && ListRights.Any(x => string.Equals(x, right, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class QueryUtils
    {
        /// <summary>Gives each sort field a direction: "Name,-Date" becomes "+Name,-Date".</summary>
        public static string FormatSortInput(string sort)
        {
            if (string.IsNullOrWhiteSpace(sort))
            {
                return sort;
            }

            var fields = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.StartsWith('+') || x.StartsWith('-') ? x : "+" + x);
            return string.Join(",", fields);
        }
    }

    /// <summary>A metadata search: metadata filters over the nodes of the given ids.</summary>
    public class MetadataQuery : PaginationRequest, IListMetadataFilterQuery
    {
        public IEnumerable<Guid> NodeIds { get; set; }

        public bool? IsMetadataContent { get; set; }

        public List<MetadataFilterQuery> MetaDataQueries { get; set; }
    }
}
