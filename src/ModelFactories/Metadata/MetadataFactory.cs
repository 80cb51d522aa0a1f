/*
 * Converts between the MetaField form that callers send and receive and the MetadataEntity rows
 * that hold typed copies of each value. When a MetaClass is found for an application and content
 * code, incoming values are checked strictly against its field types, and a bad value throws.
 * Without a class, each value's type is guessed by trying number, date, guid and boolean parses in
 * that order. The reverse path turns stored entities back into text fields and, when a class
 * exists, merges them into the class's field list. IMetaClassRepository is used only for the class
 * lookup.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Metadata.Business;
using System.Globalization;

namespace GALREVAN.FileManagementService.Business.ModelFactories.Metadata
{
    public class MetadataFactory : IMetadataFactory
    {
        private readonly IMetaClassRepository _metaClassRepository;

        public MetadataFactory(IMetaClassRepository metaClassRepository)
        {
            _metaClassRepository = metaClassRepository;
        }

        /// <summary>
        /// Returns an empty list for null input without calling the repository. A found class
        /// selects the strict schema path; otherwise every field goes through type inference with
        /// isMetadataContent true and random ids.
        /// </summary>
        public virtual async Task<List<MetadataEntity>> CreateMetadataContents(Guid applicationId, string metaContentType, Guid nodeId, IEnumerable<MetaField> metaFields)
        {
            if (metaFields == null)
            {
                return new List<MetadataEntity>();
            }

            var metaClass = await this._metaClassRepository.FindByCodeAsync(applicationId, metaContentType);
            if (metaClass != null)
            {
                return Create(applicationId, nodeId, metaClass, metaFields);
            }

            return Create(applicationId, nodeId, metaFields, true);
        }

        /// <summary>
        /// Strict path. metaClass must not be null, because its MetaFields is read first. A field
        /// whose name matches a class field (exact, case-sensitive compare) takes the class's
        /// FieldType and SortOrder, overriding what the caller sent. An unmatched field falls back
        /// to inference and keeps the incoming MetaField in MetadataObj, so ConvertToMetaFields can
        /// restore its attributes. One invalid value throws, and the whole list is lost, not just
        /// that field.
        /// </summary>
        public virtual List<MetadataEntity> Create(Guid applicationId, Guid nodeId, MetaClass metaClass, IEnumerable<MetaField> metaFields)
        {
            var metadataContents = new List<MetadataEntity>();

            // Also returns empty when the class defines no fields, so no input is kept, not even
            // fields that would otherwise have been inferred.
            if (metaFields == null || (metaClass.MetaFields == null || !metaClass.MetaFields.Any()))
            {
                return metadataContents;
            }

            foreach (var metaField in metaFields)
            {
                MetadataEntity metadataContent = new MetadataEntity();

                var validMetaField = metaClass.MetaFields.FirstOrDefault(x => string.Equals(x.FieldName, metaField?.FieldName));
                // Null fields, empty values and blank names are skipped without an error.
                if (metaField != null && !string.IsNullOrEmpty(metaField.FieldValues) && !string.IsNullOrWhiteSpace(metaField.FieldName))
                {
                    if (validMetaField != null)
                    {
                        metadataContent = ConvertToMetadataEntity(applicationId, nodeId, metaField, true);
                        metadataContent.FieldType = validMetaField.FieldType;
                        metadataContent.SortOrder = validMetaField.SortOrder;
                    }
                    else
                    {
                        metadataContent = Create(applicationId, nodeId, metaField, true);
                        metadataContent.MetadataObj = metaField;
                    }

                    var fieldValue = metadataContent.StringValue;
                    // Each check re-parses StringValue for the final FieldType, and types other
                    // than these four get no typed value. For an unmatched field, inference only
                    // ends on one of these types after the matching parse has succeeded, so these
                    // checks pass for it.
                    if (metadataContent.FieldType == MetafieldTypeEnum.Decimal)
                    {
                        var doubleValue = fieldValue?.ToDoubleValues();
                        // Infinity and NaN are rejected along with unparseable text, so
                        // DoubleValue only holds a finite number on this path.
                        if (!doubleValue.HasValue || double.IsInfinity(doubleValue.Value) || double.IsNaN(doubleValue.Value))
                        {
                            throw new ArgumentException("FieldValue must be numeric.");
                        }
                        metadataContent.DoubleValue = doubleValue;
                    }
                    if (metadataContent.FieldType == MetafieldTypeEnum.DateTime)
                    {
                        var dateTimeValue = FormatDateTime(fieldValue);
                        if (dateTimeValue == null)
                        {
                            throw new ArgumentException("FieldValue must be datetime.");
                        }
                        metadataContent.DateTimeValue = dateTimeValue;
                    }
                    if (metadataContent.FieldType == MetafieldTypeEnum.Lookup)
                    {
                        var guidValue = GALREVAN.Framework.Common.GuidUtils.Parse(fieldValue);
                        if (guidValue == null)
                        {
                            throw new ArgumentException("FieldValue must be guid.");
                        }
                        metadataContent.GuidValue = guidValue;
                    }
                    if (metadataContent.FieldType == MetafieldTypeEnum.Boolean)
                    {
                        var booleanValue = fieldValue?.ToBoolValues();
                        if (booleanValue == null)
                        {
                            throw new ArgumentException("FieldValue must be boolean.");
                        }
                        metadataContent.BooleanValue = booleanValue.Value;
                    }
                    metadataContents.Add(metadataContent);
                }
            }

            return metadataContents;
        }

        /// <summary>
        /// Defaults isRandomId to true, so each call gives new ids.
        /// </summary>
        public virtual List<MetadataEntity> Create(Guid applicationId, Guid nodeId, IEnumerable<MetaField> metaFields, bool isMetadataContent)
        {
            return this.Create(applicationId, nodeId, metaFields, isMetadataContent, true);
        }

        /// <summary>
        /// Returns an empty list for null input. It drops any field the single-field overload
        /// rejects, so the result can be shorter than the input but holds no nulls.
        /// </summary>
        public virtual List<MetadataEntity> Create(Guid applicationId, Guid nodeId, IEnumerable<MetaField> metaFields, bool isMetadataContent, bool isRandomId)
        {
            var metadataContents = new List<MetadataEntity>();

            if (metaFields == null)
            {
                return metadataContents;
            }

            foreach (var metaField in metaFields)
            {
                var metadataContent = Create(applicationId, nodeId, metaField, isMetadataContent, isRandomId);
                if (metadataContent != null)
                {
                    metadataContents.Add(metadataContent);
                }
            }

            return metadataContents;
        }

        public virtual MetadataEntity Create(Guid applicationId, Guid nodeId, MetaField metaField, bool isMetadataContent)
        {
            return this.Create(applicationId, nodeId, metaField, isMetadataContent, true);
        }

        public virtual MetadataEntity Create(Guid applicationId, Guid nodeId, MetaField metaField, bool isMetadataContent, bool isRandomId)
        {
            // Returns null rather than throwing for these inputs; the list overload relies on this
            // to skip them.
            if (metaField == null || string.IsNullOrEmpty(metaField.FieldValues) || string.IsNullOrWhiteSpace(metaField.FieldName))
            {
                return null;
            }

            // With isRandomId false, the id is built from a string joining application id, node
            // id, field name, raw value and the flag, which interpolates as True or False. With
            // true it is a new random guid. Either way it replaces the id ConvertToMetadataEntity
            // set.
            var id = isRandomId ? Guid.NewGuid() : GuidUtils.GenerateGuidFromString($"{applicationId}{nodeId}{metaField.FieldName}{metaField.FieldValues}{isMetadataContent}");
            var metadataContent = this.ConvertToMetadataEntity(applicationId, nodeId, metaField, isMetadataContent);
            metadataContent.Id = id;

            var fieldValue = metaField.FieldValues;

            var doubleValue = fieldValue?.ToDoubleValues();
            if (doubleValue != null && !double.IsInfinity((double)doubleValue) && !double.IsNaN((double)doubleValue))
            {
                metadataContent.DoubleValue = doubleValue;

                if (metaField.FieldType != MetafieldTypeEnum.Decimal && metaField.FieldType != MetafieldTypeEnum.Unknown)
                {
                    metadataContent.FieldType = MetafieldTypeEnum.Decimal;
                }
                return metadataContent;
            }

            var dateTimeValue = FormatDateTime(fieldValue);
            if (dateTimeValue != null)
            {
                metadataContent.DateTimeValue = dateTimeValue;

                if (metaField.FieldType != MetafieldTypeEnum.DateTime && metaField.FieldType != MetafieldTypeEnum.Unknown)
                {
                    metadataContent.FieldType = MetafieldTypeEnum.DateTime;
                }
                return metadataContent;
            }

            var guidValue = GALREVAN.Framework.Common.GuidUtils.Parse(fieldValue);
            if (guidValue != null)
            {
                metadataContent.GuidValue = guidValue;

                if (metaField.FieldType != MetafieldTypeEnum.Lookup && metaField.FieldType != MetafieldTypeEnum.Unknown)
                {
                    metadataContent.FieldType = MetafieldTypeEnum.Lookup;
                }
                return metadataContent;
            }

            var booleanValue = fieldValue?.ToBoolValues();
            if (booleanValue != null)
            {
                metadataContent.BooleanValue = (bool)booleanValue;

                if (metaField.FieldType != MetafieldTypeEnum.Boolean && metaField.FieldType != MetafieldTypeEnum.Unknown)
                {
                    metadataContent.FieldType = MetafieldTypeEnum.Boolean;
                }
                return metadataContent;
            }

            // Reached only when no typed parse succeeded. The declared FieldType is overwritten
            // here in every case, so a field declared Decimal whose text is not numeric ends up
            // Email, Url or Unknown.
            if (fieldValue.IsValidEmail())
            {
                metadataContent.FieldType = MetafieldTypeEnum.Email;
            }
            else
            if (fieldValue.IsValidUrl())
            {
                metadataContent.FieldType = MetafieldTypeEnum.Url;
            }
            else
            {
                metadataContent.FieldType = MetafieldTypeEnum.Unknown;
            }

            return metadataContent;
        }

        /// <summary>
        /// Reverse path. An empty code or an unknown class returns a plain conversion of the
        /// entities in their given order, with no class fields and no sorting.
        /// </summary>
        public virtual async Task<List<MetaField>> Create(Guid applicationId, string metaContentType, IEnumerable<MetadataEntity> metadataEntities)
        {
            if (string.IsNullOrEmpty(metaContentType))
            {
                return this.ConvertToMetaFields(metadataEntities);
            }

            var metaClass = await this._metaClassRepository.FindByCodeAsync(applicationId, metaContentType);
            if (metaClass == null)
            {
                return this.ConvertToMetaFields(metadataEntities);
            }

            // Starts from Clone() of the class's fields. Class fields with no matching entity keep
            // the values they already carry.
            List<MetaField> metaFields = metaClass.MetaFields.Clone();

            // Merge fields
            foreach (var metadataContent in metadataEntities)
            {
                var fieldValues = GetFieldValues(metadataContent);
                // Names match exactly and case-sensitively. An entity with no class field is
                // appended, and a later entity with the same name then finds that appended field
                // and overwrites its values. Duplicates therefore collapse to one field holding
                // the last entity's values, and the same last-wins rule holds for class fields.
                var metaField = metaFields.FirstOrDefault(x => string.Equals(x.FieldName, metadataContent.MetaFieldName));

                if (metaField == null)
                {
                    metaFields.Add(this.ConvertToMetaField(metadataContent));
                }
                else
                {
                    metaField.FieldValues = fieldValues;
                    metaField.FieldValueTexts = metadataContent.FieldValueTexts;
                    metaField.FieldSelectionValues = metadataContent.FieldSelectionValues;
                }
            }

            // FieldName breaks ties, so appended fields are placed among the class fields by their
            // own SortOrder.
            return metaFields.OrderBy(x => x.SortOrder).ThenBy(x => x.FieldName).ToList();
        }

        /// <summary>
        /// Maps each entity one to one, taking the value text from GetFieldValues rather than
        /// StringValue, so typed fields come back in normalized form. Display, permission and
        /// default attributes are copied only when MetadataObj is set, which in this class happens
        /// for fields the strict path could not match to the class.
        /// </summary>
        public virtual List<MetaField> ConvertToMetaFields(IEnumerable<MetadataEntity> metadataEntities)
        {
            return metadataEntities.Select(e =>
            {
                var fieldValues = this.GetFieldValues(e);
                var metaField = new MetaField
                {
                    FieldName = e.MetaFieldName,
                    FieldValues = fieldValues,
                    FieldValueTexts = e.FieldValueTexts,
                    FieldType = e.FieldType,
                    SortOrder = e.SortOrder,
                    FieldSelectionValues = e.FieldSelectionValues,
                };
                if (e.MetadataObj != null)
                {
                    metaField.Id = e.MetadataObj.Id;
                    metaField.ParentId = e.MetadataObj.ParentId;
                    metaField.RelatedFieldNames = e.MetadataObj.RelatedFieldNames;
                    metaField.DisplayName = e.MetadataObj.DisplayName;
                    metaField.Placeholder = e.MetadataObj.Placeholder;
                    metaField.DefaultValue = e.MetadataObj.DefaultValue;
                    metaField.SuffixValue = e.MetadataObj.SuffixValue;
                    metaField.PrefixValue = e.MetadataObj.PrefixValue;
                    metaField.AllowToModify = e.MetadataObj.AllowToModify;
                    metaField.AllowNulls = e.MetadataObj.AllowNulls;
                    metaField.AllowSearch = e.MetadataObj.AllowSearch;
                    metaField.AllowToView = e.MetadataObj.AllowToView;
                    metaField.FieldDisplayName = e.MetadataObj.FieldDisplayName;
                    metaField.FieldValueType = e.MetadataObj.FieldValueType;
                    metaField.IsMultipleLanguage = e.MetadataObj.IsMultipleLanguage;

                }
                return metaField;
            }).ToList();
        }

        /// <summary>
        /// Turns a typed value back into text. Date uses the round-trip "o" format, and date and
        /// number the invariant culture, so they parse the same way later. Boolean, email, url and
        /// unknown return the original StringValue.
        /// </summary>
        public virtual string GetFieldValues(MetadataEntity metadataEntity)
        {
            // A typed field whose typed value is null returns an empty string, not null. Lookup
            // uses the default hyphenated guid format.
            switch (metadataEntity.FieldType)
            {
                
                case MetafieldTypeEnum.Decimal:
                    return metadataEntity.DoubleValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                case MetafieldTypeEnum.Lookup:
                    return metadataEntity.GuidValue?.ToString() ?? string.Empty;
                case MetafieldTypeEnum.DateTime:
                    return metadataEntity.DateTimeValue?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty;
                default:
                    return metadataEntity.StringValue;
            }
        }

        /// <summary>
        /// Virtual, so an override changes date parsing on both the strict and inference paths.
        /// Null input gives null.
        /// </summary>
        protected virtual DateTime? FormatDateTime(string value) => value?.ToDateTimeValues();

        /// <summary>
        /// Fills only the descriptive properties and StringValue; callers set the typed value after
        /// parsing. The strict path keeps the random Id, while the single-field Create replaces it.
        /// IsCultureSpecific is always false, and LanguageName is a fixed value.
        /// </summary>
        protected virtual MetadataEntity ConvertToMetadataEntity(Guid applicationId, Guid nodeId, MetaField item, bool isMetadataContent)
        {
            var metadataContent = new MetadataEntity();
            metadataContent.Id = Guid.NewGuid();
            metadataContent.MetaFieldName = item.FieldName;
            metadataContent.FieldType = item.FieldType;
            metadataContent.FieldValueTexts = item.FieldValueTexts;
            metadataContent.FieldSelectionValues = item.FieldSelectionValues;
            metadataContent.ApplicationId = applicationId;
            metadataContent.StringValue = item.FieldValues;
            metadataContent.NodeId = nodeId;
            metadataContent.IsCultureSpecific = false;
            metadataContent.IsMetadataContent = isMetadataContent;
            metadataContent.SortOrder = item.SortOrder;
            metadataContent.LanguageName = "vn";
            return metadataContent;
        }

        /// <summary>
        /// Wraps the entity in a one-item collection and reuses ConvertToMetaFields, so both give
        /// the same mapping.
        /// </summary>
        public virtual MetaField ConvertToMetaField(MetadataEntity metadataEntity)
        {
            return this.ConvertToMetaFields([metadataEntity]).FirstOrDefault();
        }
    }
}
