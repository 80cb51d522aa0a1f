using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.FileManagementService.Business
{
    public static class MetadataFilterExtensions
    {
        public const string PrefixTable = "n";

        /// <summary>
        /// Convert queryObject to Ado.Net query for Metadata Filter
        /// </summary>
        /// <param name="queryObject">Object includes MetaDataQueries to convert to Ado.Net query</param>
        /// <param name="conditionParameters">
        /// Dictionary(Key = NameField in query, Value = value for condition)
        /// Used for reading query by Ado.Net
        /// </param>
        public static string BuildMetadataQuery<T>(this IListMetadataFilterQuery queryObject, Dictionary<string, object> conditionParameters)
        {
            return BuildMetadataQuery<T>(queryObject.MetaDataQueries, conditionParameters);
        }

        /// <summary>
        /// Convert List<MetadataFilterQuery> to Ado.Net query for Metadata Filter
        /// </summary>
        /// <param name="metadataQueries">List object includes to convert to Ado.Net query</param>
        /// <param name="conditionParameters">
        /// Dictionary(Key = NameField in query, Value = value for condition)
        /// Used for reading query by Ado.Net
        /// </param>
        public static string BuildMetadataQuery<T>(this List<MetadataFilterQuery> metadataQueries, Dictionary<string, object> conditionParameters)
        {
            // The key property marked with KeyAttribute on T links each metadata row through
            // NodeId to the outer record.
            string keyName = typeof(T)?.GetProperties()?.FirstOrDefault(x => Attribute.IsDefined(x, typeof(KeyAttribute)))?.Name;
            // Without a key property no correlated subquery can be built, so this throws instead
            // of returning partial SQL.
            if (string.IsNullOrEmpty(keyName))
                throw new MissingPrimaryKeyException($"{typeof(T).Name}KeyNotFound");

            string querystring = string.Empty;

            for (int i = 0; i < metadataQueries.Count; i++)
            {
                var filterQuery = BuildMetadataFilter(i, metadataQueries[i], conditionParameters);
                // Groups with no filters are skipped and add no @GroupCheck parameter.
                if (filterQuery == string.Empty)
                {
                    continue;
                }
                var nameParam = $"@GroupCheck_{i}";
                // With AND (in any case) every filter with compares must match, so the count must
                // reach the number of those filters, e.g. 3 filters need at least 3 matching rows;
                // otherwise one matching row is enough.
                var valueParam = (ToSqlCombineOperator(metadataQueries[i].LinkCombineOperators) == "AND") ? metadataQueries[i].Filters.Count(x => x.Compare?.Count > 0).ToString() : "1";
                conditionParameters.Add(nameParam, valueParam);
                // The operator joining group i to the previous group is taken from the previous
                // group's CombineOperators; an unrecognised value yields OR. The first group added
                // has none.
                var combineOperator = (querystring == string.Empty) ? string.Empty : ToSqlCombineOperator(metadataQueries[i - 1].CombineOperators);

                // Each group becomes a correlated subquery counting matching metadata rows for the
                // outer record aliased by PrefixTable; the caller must supply @ApplicationIds and
                // that alias.
                querystring += $"{combineOperator} (("
                            + $"SELECT COUNT(1) "
                            + $"FROM [MetadataEntity] "
                            + $"WHERE [ApplicationId] IN @ApplicationIds "
                            + $"AND [NodeId] = {PrefixTable}.[{keyName}] "
                            + $"AND ({filterQuery})) "
                            + $">= {nameParam}) ";
            }

            // An empty string means no usable groups, and the caller adds no filter.
            if (querystring == string.Empty)
            {
                return string.Empty;
            }

            return querystring;
        }

        /// <summary>
        /// Convert MetadataFilterQuery to Ado.Net query
        /// </summary>
        /// <param name="indexQuery">Index of this object in their Type</param>
        /// <param name="metadataQuery">Object to convert to Ado.Net query</param>
        private static string BuildMetadataFilter(int indexQuery, MetadataFilterQuery metadataQuery, Dictionary<string, object> conditionParameters)
        {
            // Null or empty filter lists give an empty string, which makes the caller skip the
            // group.
            if (metadataQuery.Filters == null || !metadataQuery.Filters.Any())
            {
                return string.Empty;
            }

            var queryString = string.Empty;

            for (int i = 0; i < metadataQuery.Filters.Count; i++)
            {
                var curentQuery = BuildMetadataCompare(indexQuery, i, metadataQuery.Filters[i], conditionParameters);
                if (curentQuery == string.Empty)
                {
                    continue;
                }

                queryString += $"OR ({curentQuery}) ";
            }

            if (queryString != string.Empty)
            {
                // Drops the leading "OR " (three characters) left by the first filter.
                queryString = queryString[3..queryString.Length];
            }

            return queryString;
        }

        /// <summary>
        /// Convert MetadataFilterObject to Ado.Net query
        /// </summary>
        /// <param name="indexQuery">Index of this object in their Type</param>
        /// <param name="indexFilter">Index of this object in parent</param>
        /// <param name="metadataFilter">Object to convert to Ado.Net query</param>
        private static string BuildMetadataCompare(int indexQuery, int indexFilter, MetadataFilterObject metadataFilter, Dictionary<string, object> conditionParameters)
        {
            string queryString = string.Empty;

            // A null Compare list gives no iterations, so the filter yields an empty string.
            for (int i = 0; i < metadataFilter.Compare?.Count; i++)
            {
                queryString += BuildCompare(indexQuery, indexFilter, i, metadataFilter, conditionParameters);
            }

            if (string.IsNullOrEmpty(queryString))
            {
                return queryString;
            }

            // Each compare fragment starts with the filter's combine operator, so that operator is
            // dropped from the first; e.g. "AND  (x)" loses "AND", and without an operator "OR".
            return queryString[ToSqlCombineOperator(metadataFilter.LinkCombineOperators).Length..queryString.Length];
        }

        /// <summary>
        /// Convert MetadataFilterObject to Ado.Net query
        /// </summary>
        /// <param name="indexQuery">Index of this object in their Type</param>
        /// <param name="indexFilter">Index of this object in parent</param>
        /// <param name="indexCompare">Index of this object in parent</param>
        /// <param name="metadataFilter">Object to convert to Ado.Net query</param>
        private static string BuildCompare(int indexQuery, int indexFilter, int indexCompare, MetadataFilterObject metadataFilter, Dictionary<string, object> conditionParameters)
        {
            // Parameter names carry group, filter and compare indexes so every value in one query
            // gets a distinct key in the shared dictionary.
            var valueParam = $"@FieldValues_{indexQuery}_{indexFilter}_{indexCompare}";
            var metaFieldNameParam = $"@MetaFieldName_{indexQuery}_{indexFilter}_{indexCompare}";
            var condition = "[MetaFieldName] = " + metaFieldNameParam;
            var fieldOperator = GetOperator(metadataFilter.Compare[indexCompare].FieldOperator);
            // Every compare adds its own copy of the field name under a distinct parameter.
            conditionParameters.Add(metaFieldNameParam, metadataFilter.FieldName);

            string queryString;
            switch (metadataFilter.Compare[indexCompare].DataType.ToUpper())
            {
                case "DATE":
                    queryString = $" ({condition} AND [DateTimeValue] {fieldOperator} {valueParam}) ";
                    var dateValue = metadataFilter.Compare[indexCompare].FieldValues.ToDateTimeValues();
                    conditionParameters.Add(valueParam, dateValue);

                    break;
                case "NUMBER":
                    queryString = $" ({condition} AND [DoubleValue] {fieldOperator} {valueParam}) ";
                    var doubleValue = metadataFilter.Compare[indexCompare].FieldValues.ToDoubleValues();
                    conditionParameters.Add(valueParam, doubleValue);

                    break;
                case "GUID":
                    queryString = $" ({condition} AND [GuidValue] {fieldOperator} {valueParam}) ";
                    var guidValue = GuidUtils.Parse(metadataFilter.Compare[indexCompare].FieldValues);
                    conditionParameters.Add(valueParam, guidValue);

                    break;
                case "BOOL":
                    queryString = $" ({condition} AND [BooleanValue] {fieldOperator} {valueParam}) ";
                    var boolValue = metadataFilter.Compare[indexCompare].FieldValues.ToBoolValues();
                    conditionParameters.Add(valueParam, boolValue);

                    break;
                case "LIST":
                    // The value is wrapped in % on both sides so a LIKE operator matches it
                    // anywhere in the stored text.
                    queryString = $" ({condition} AND [StringValue] {fieldOperator} N'%' + {valueParam} + '%') ";
                    conditionParameters.Add(valueParam, metadataFilter.Compare[indexCompare].FieldValues);

                    break;
                default:
                    queryString = $" ({condition} AND [StringValue] {fieldOperator} {valueParam}) ";
                    conditionParameters.Add(valueParam, metadataFilter.Compare[indexCompare].FieldValues);

                    break;
            }

            // The link operator is placed before every compare, including the first, and is
            // removed from the first by BuildMetadataCompare.
            return $"{ToSqlCombineOperator(metadataFilter.LinkCombineOperators)} {queryString}";
        }

        /// <summary>
        /// Restrict a combine operator to the SQL keywords AND / OR
        /// </summary>
        /// <param name="combineOperator">Combine operator from the query</param>
        private static string ToSqlCombineOperator(string combineOperator)
        {
            // Only AND or OR can reach the SQL text; any other value, including null, becomes OR,
            // as a group whose link operator is not AND needs one matching row.
            switch (combineOperator?.Trim().ToUpper())
            {
                case "AND":
                    return "AND";
                case "OR":
                    return "OR";
                default:
                    return "OR";
            }
        }

        /// <summary>
        /// Convert MetaDataOperator to sql operators
        /// </summary>
        /// <param name="fieldOperator">fieldOperator to convert to Ado.Net</param>
        private static string GetOperator(string fieldOperator)
        {
            // Codes are matched case-insensitively; unknown codes fall back to equality.
            switch (fieldOperator.ToUpper())
            {
                case "GE":
                    fieldOperator = ">=";

                    break;
                case "LE":
                    fieldOperator = "<=";

                    break;
                case "EQ":
                    fieldOperator = "=";

                    break;
                case "NEQ":
                    fieldOperator = "<>";

                    break;
                case "LT":
                    fieldOperator = "<";

                    break;
                case "GT":
                    fieldOperator = ">";

                    break;
                case "INCLUDE":
                    fieldOperator = "LIKE";

                    break;
                default:
                    fieldOperator = "=";

                    break;
            }

            return fieldOperator;
        }

        /// <summary>
        /// Accepts only true, false, 0 and 1 after trimming and lower-casing; any other text yields
        /// null.
        /// </summary>
        public static bool? ToBoolValues(this string fieldValues)
        {
            string[] validValues = new string[] { "true", "false", "0", "1" };
            var formatFieldValues = fieldValues.Trim().ToLower();
            if (!validValues.Contains(formatFieldValues))
            {
                return null;
            }
            else if (formatFieldValues == "true" || formatFieldValues == "1")
            {
                return true;
            }

            return false;
        }

        public static double? ToDoubleValues(this string fieldValues)
        {
            // The exact text "NaN" is mapped to null before parsing.
            if (fieldValues == "NaN")
            {
                return null;
            }
            return NumberUtils.Parse(fieldValues);
        }

        public static DateTime? ToDateTimeValues(this string fieldValues)
        {
            var fieldValue = DateUtils.Parse(fieldValues);

            const string MIN_DATE = "1/1/1753";
            // Dates on or before 1/1/1753 yield null as well as unparseable input.
            if (fieldValue == null || DateTime.Compare(fieldValue.Value, DateTime.Parse(MIN_DATE)) <= 0)
            {
                return null;
            }

            return fieldValue;
        }
    }
}
