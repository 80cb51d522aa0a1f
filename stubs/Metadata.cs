// Stand-in for the maker's metadata libraries (GALREVAN.Framework.Entities.Metadata,
// GALREVAN.Metadata.*): meta fields and classes, metadata filters, and the metadata service's meta
// class lookup, written from their callers in src/.
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.Entities.Metadata.Enums
{
    public enum MetafieldTypeEnum
    {
        Unknown = 0,
        Text = 1,
        Decimal = 2,
        DateTime = 3,
        Boolean = 4,
        Lookup = 5,
        Email = 6,
        Url = 7,
    }
}

namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetaField
    {
        public Guid? Id { get; set; }

        public Guid? ParentId { get; set; }

        public string FieldName { get; set; }

        public string FieldValues { get; set; }

        public string FieldValueTexts { get; set; }

        public MetafieldTypeEnum FieldType { get; set; }

        public string FieldValueType { get; set; }

        public int? SortOrder { get; set; }

        public List<string> FieldSelectionValues { get; set; }

        public List<string> RelatedFieldNames { get; set; }

        public string DisplayName { get; set; }

        public string FieldDisplayName { get; set; }

        public string Placeholder { get; set; }

        public string DefaultValue { get; set; }

        public string SuffixValue { get; set; }

        public string PrefixValue { get; set; }

        public bool? AllowToModify { get; set; }

        public bool? AllowNulls { get; set; }

        public bool? AllowSearch { get; set; }

        public bool? AllowToView { get; set; }

        public bool? IsMultipleLanguage { get; set; }
    }

    /// <summary>A content type: the meta fields its nodes carry.</summary>
    public class MetaClass
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public List<MetaField> MetaFields { get; set; } = new List<MetaField>();
    }
}

namespace GALREVAN.Metadata.Models.Query
{
    public interface IListMetadataFilterQuery
    {
        List<MetadataFilterQuery> MetaDataQueries { get; set; }
    }

    /// <summary>A group of filters; LinkCombineOperators "AND" needs all of them, else one.</summary>
    public class MetadataFilterQuery
    {
        public string LinkCombineOperators { get; set; }

        /// <summary>How this group joins the next one: "AND" or "OR".</summary>
        public string CombineOperators { get; set; }

        public List<MetadataFilterObject> Filters { get; set; } = new List<MetadataFilterObject>();
    }

    public class MetadataFilterObject
    {
        public string FieldName { get; set; }

        public string LinkCombineOperators { get; set; }

        public List<MetadataFilterCompare> Compare { get; set; } = new List<MetadataFilterCompare>();
    }

    public class MetadataFilterCompare
    {
        /// <summary>GE, LE, EQ, NEQ, LT, GT or INCLUDE.</summary>
        public string FieldOperator { get; set; }

        /// <summary>DATE, NUMBER, GUID, BOOL, LIST or text.</summary>
        public string DataType { get; set; }

        public string FieldValues { get; set; }
    }
}

namespace GALREVAN.Metadata.Business
{
    public interface IMetaClassRepository
    {
        Task<MetaClass> FindByCodeAsync(Guid applicationId, string code);
    }

    /// <summary>
    /// Reads meta classes from configuration: "MetaClasses:{code}" in the application's own section
    /// first, then at the top level.
    /// </summary>
    public class ConfigurationMetaClassRepository : IMetaClassRepository
    {
        private readonly IConfiguration _configuration;

        public ConfigurationMetaClassRepository(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<MetaClass> FindByCodeAsync(Guid applicationId, string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return Task.FromResult<MetaClass>(null);
            }

            var section = _configuration.GetSection($"{applicationId}:MetaClasses:{code}");
            if (!section.Exists())
            {
                section = _configuration.GetSection($"MetaClasses:{code}");
            }

            var metaClass = section.Exists() ? section.Get<MetaClass>() : null;
            if (metaClass != null)
            {
                metaClass.Code ??= code;
            }

            return Task.FromResult(metaClass);
        }
    }
}

namespace GALREVAN.Metadata.Common.Validators
{
    public static class MetaFieldValidator
    {
        /// <summary>One field per name: the first of each name is kept.</summary>
        public static List<MetaField> DistrictMetaFields(IEnumerable<MetaField> metaFields)
        {
            return metaFields?.GroupBy(x => x.FieldName).Select(x => x.First()).ToList();
        }
    }
}
