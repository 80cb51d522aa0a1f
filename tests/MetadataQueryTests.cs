/*
 * Tests the BuildMetadataQuery extension, which turns filter groups into a SQL boolean expression
 * over a node table and fills a parameter dictionary. Each group becomes a correlated COUNT
 * subquery over MetadataEntity, restricted to @ApplicationIds and the outer row's key n.[Id], and
 * it must reach @GroupCheck_i matching rows. Parameter names carry the group, filter and compare
 * indexes. Every compared value goes into a parameter, and only fixed operator and column text
 * reaches the SQL.
 */
using System.Data;
using System.Text.RegularExpressions;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Metadata.Models.Query;

namespace Tests;

public class MetadataQueryTests
{
    /// <summary>
    /// An Id property alone is not enough for the builder to find a key, so this type triggers the
    /// missing-key error.
    /// </summary>
    private sealed class NoKey
    {
        public Guid Id { get; set; }
    }

    private static MetadataFilterCompare Compare(string op, string type, string value) => new() { FieldOperator = op, DataType = type, FieldValues = value };

    private static MetadataFilterObject Filter(string name, string link, params MetadataFilterCompare[] compares) =>
        new() { FieldName = name, LinkCombineOperators = link, Compare = compares.ToList() };


    [Fact]
    public void BuildMetadataQueryPutsTypedValuesInParametersAndCountsMatchesPerGroup()
    {
        var owner = Guid.NewGuid();
        var parameters = new Dictionary<string, object>();
        var queries = new List<MetadataFilterQuery>
        {
            new()
            {
                // In group 0, the lower-case "or" still renders as OR between this group and the
                // next.
                LinkCombineOperators = "AND", CombineOperators = "or",
                Filters = [Filter("Amount", "AND", Compare("GE", "NUMBER", "10"), Compare("lt", "number", "20.5")), Filter("Signed", "AND", Compare("NEQ", "DATE", "2024-05-01"))]
            },
            new()
            {
                LinkCombineOperators = "OR", CombineOperators = "AND",
                Filters = [Filter("Owner", "OR", Compare("EQ", "GUID", owner.ToString()), Compare("INCLUDE", "LIST", "tag")), Filter("Active", "AND", Compare("GT", "BOOL", "1"), Compare("LE", "TEXT", "x' OR 1=1 --"))]
            },
        };

        // The dictionary is filled in place while the SQL text is returned.
        var sql = queries.BuildMetadataQuery<NodeEntity>(parameters);

        const string select = "((SELECT COUNT(1) FROM [MetadataEntity] WHERE [ApplicationId] IN @ApplicationIds AND [NodeId] = n.[Id] AND ";
        static string Cond(string ix, string column, string op) => $"([MetaFieldName] = @MetaFieldName_{ix} AND [{column}] {op} @FieldValues_{ix})";
        // Whitespace is collapsed before comparing. The mapping shown: GE becomes >=, lt becomes
        // <, NEQ becomes <>, and INCLUDE LIST becomes a LIKE with % on both sides. NUMBER, DATE,
        // GUID, BOOL and TEXT select DoubleValue, DateTimeValue, GuidValue, BooleanValue and
        // StringValue. Compares in a filter are joined by the filter's link, and filters in a
        // group are joined by OR.
        Assert.Equal(
            select + $"(( {Cond("0_0_0", "DoubleValue", ">=")} AND {Cond("0_0_1", "DoubleValue", "<")} ) OR ( {Cond("0_1_0", "DateTimeValue", "<>")} ) )) >= @GroupCheck_0) OR "
            + select + $"(( {Cond("1_0_0", "GuidValue", "=")} OR ([MetaFieldName] = @MetaFieldName_1_0_1 AND [StringValue] LIKE N'%' + @FieldValues_1_0_1 + '%') ) "
            + $"OR ( {Cond("1_1_0", "BooleanValue", ">")} AND {Cond("1_1_1", "StringValue", "<=")} ) )) >= @GroupCheck_1)",
            Regex.Replace(sql, @"\s+", " ").Trim());

        // Values are converted to their data type: "10" becomes 10d, "1" becomes true, and GUID
        // text becomes a Guid. The quoted text is kept verbatim as a value. GroupCheck is "2" for
        // group 0, linked by AND with two filters, and "1" for group 1, linked by OR.
        Assert.Equal(new Dictionary<string, object>
        {
            ["@GroupCheck_0"] = "2", ["@GroupCheck_1"] = "1",
            ["@MetaFieldName_0_0_0"] = "Amount", ["@FieldValues_0_0_0"] = 10d,
            ["@MetaFieldName_0_0_1"] = "Amount", ["@FieldValues_0_0_1"] = 20.5d,
            ["@MetaFieldName_0_1_0"] = "Signed", ["@FieldValues_0_1_0"] = new DateTime(2024, 5, 1),
            ["@MetaFieldName_1_0_0"] = "Owner", ["@FieldValues_1_0_0"] = owner,
            ["@MetaFieldName_1_0_1"] = "Owner", ["@FieldValues_1_0_1"] = "tag",
            ["@MetaFieldName_1_1_0"] = "Active", ["@FieldValues_1_1_0"] = true,
            ["@MetaFieldName_1_1_1"] = "Active", ["@FieldValues_1_1_1"] = "x' OR 1=1 --",
        }, parameters);
    }

    [Fact]
    public void BuildMetadataQuerySkipsEmptyGroupsAndUnknownOperators()
    {
        var parameters = new Dictionary<string, object>();
        var queries = new List<MetadataFilterQuery>
        {
            new() { LinkCombineOperators = "AND", CombineOperators = "; DROP TABLE x", Filters = [Filter("A", "AND", Compare("??", "TEXT", "v"))] },
            new() { LinkCombineOperators = "AND", CombineOperators = "OR", Filters = [Filter("B", "AND", Compare("EQ", "TEXT", "w"))] },
            new() { LinkCombineOperators = "AND", Filters = null },
            new() { LinkCombineOperators = "AND", Filters = [Filter("C", "AND", Compare("EQ", "TEXT", "z"))] },
        };

        var sql = Regex.Replace(queries.BuildMetadataQuery<NodeEntity>(parameters), @"\s+", " ");

        // Group 2 has null Filters and gets no check. Group 3 keeps its original index, so
        // numbering is not compacted.
        Assert.Equal(["@GroupCheck_0", "@GroupCheck_1", "@GroupCheck_3"], parameters.Keys.Where(x => x.StartsWith("@GroupCheck")));
        Assert.Contains("[StringValue] = @FieldValues_0_0_0", sql);
        Assert.DoesNotContain("DROP", sql);
        Assert.Contains(">= @GroupCheck_0) OR ((SELECT", sql);

        // A query whose only group has no filters gives an empty string, not an empty expression.
        Assert.Equal(string.Empty, new List<MetadataFilterQuery> { new() { Filters = [] } }.BuildMetadataQuery<NodeEntity>(parameters));
    }

    [Fact]
    public void BuildMetadataQueryNeedsAKeyProperty()
    {
        // The message is the type name followed by "KeyNotFound".
        var error = Assert.Throws<MissingPrimaryKeyException>(() => new List<MetadataFilterQuery>().BuildMetadataQuery<NoKey>(new Dictionary<string, object>()));

        Assert.Equal("NoKeyKeyNotFound", error.Message);
    }
}
