/*
 * Tests MetadataFactory, which turns MetaField inputs (name, text value, caller type) into
 * MetadataEntity rows and merges stored rows back into MetaFields, and MetadataValidator.
 * Factory() builds a factory over a configuration-backed meta class repository that holds one
 * class, "invoice", and Class() builds a MetaClass in memory. The tests cover type inference from
 * the text alone, coercion to declared types when a meta class is given, lookup of a class by code
 * with inference as the fallback, and the reverse merge ordered by the class.
 */
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Business.Validators;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Metadata.Business;
using Microsoft.Extensions.Configuration;

namespace Tests;

public class MetadataFactoryTests
{
    /// <summary>
    /// Both ids are shared by every test in the class; the assertions check that they are copied
    /// onto each created entity.
    /// </summary>
    private static readonly Guid App = Guid.NewGuid();
    private static readonly Guid NodeId = Guid.NewGuid();

    /// <summary>
    /// Each call builds a new repository from in-memory keys. The MetaFields:0 and :1 segments bind
    /// as a list, and SortOrder binds from text to a number. Amount gets 2 and Note gets 1, so
    /// sorting by SortOrder puts Note first, which the merge test relies on.
    /// </summary>
    private static MetadataFactory Factory() => new(new ConfigurationMetaClassRepository(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string>
        {
            ["MetaClasses:invoice:MetaFields:0:FieldName"] = "Amount",
            ["MetaClasses:invoice:MetaFields:0:FieldType"] = "Decimal",
            ["MetaClasses:invoice:MetaFields:0:SortOrder"] = "2",
            ["MetaClasses:invoice:MetaFields:1:FieldName"] = "Note",
            ["MetaClasses:invoice:MetaFields:1:FieldType"] = "Text",
            ["MetaClasses:invoice:MetaFields:1:SortOrder"] = "1",
        }).Build()));

    /// <summary>
    /// The caller type defaults to Text, so inference tests pass Text and expect it to be replaced.
    /// </summary>
    private static MetaField Field(string name, string value, MetafieldTypeEnum type = MetafieldTypeEnum.Text) =>
        new() { FieldName = name, FieldValues = value, FieldType = type };

    /// <summary>
    /// Sort orders start at 10 by position, so a class value can be told apart from an input value:
    /// Amount gets 10 and the fifth field, Note, gets 14.
    /// </summary>
    private static MetaClass Class(params (string Name, MetafieldTypeEnum Type)[] fields) =>
        new() { Code = "c", MetaFields = fields.Select((f, i) => new MetaField { FieldName = f.Name, FieldType = f.Type, SortOrder = i + 10 }).ToList() };

    [Fact]
    public void CreateInfersTheTypeAndTypedValueFromTheText()
    {
        var factory = Factory();
        // Every call through Make uses the same factory and marks the row as metadata content.
        MetadataEntity Make(string value, MetafieldTypeEnum type = MetafieldTypeEnum.Text) => factory.Create(App, NodeId, Field("F", value, type), true);

        // "12.5" parses as a number, so the type becomes Decimal and DoubleValue is 12.5, while
        // the raw text stays in StringValue.
        var number = Make("12.5");
        Assert.Equal((MetafieldTypeEnum.Decimal, 12.5), (number.FieldType, number.DoubleValue));
        Assert.Equal(("12.5", App, NodeId, "F", true), (number.StringValue, number.ApplicationId, number.NodeId, number.MetaFieldName, number.IsMetadataContent));
        var date = Make("2024-05-01T10:00:00Z");
        // DateTime equality compares ticks and ignores Kind, so this checks that the Z time is
        // kept at 10:00 and is not shifted to local time.
        Assert.Equal((MetafieldTypeEnum.DateTime, new DateTime(2024, 5, 1, 10, 0, 0)), (date.FieldType, date.DateTimeValue));
        var guid = Guid.NewGuid();
        var lookup = Make(guid.ToString());
        // Text in GUID form is read as a Lookup and is parsed into GuidValue.
        Assert.Equal((MetafieldTypeEnum.Lookup, guid), (lookup.FieldType, lookup.GuidValue));
        var boolean = Make("true");
        Assert.Equal((MetafieldTypeEnum.Boolean, true), (boolean.FieldType, boolean.BooleanValue));
        // Email and Url are recognised from the shape of the text alone; no typed column is
        // checked for them.
        Assert.Equal(MetafieldTypeEnum.Email, Make("someone@example.org").FieldType);
        Assert.Equal(MetafieldTypeEnum.Url, Make("https://example.org/a").FieldType);
        // "hello" fits none of the typed forms, so even with Decimal asked for, the type drops to
        // Unknown and every typed value stays null.
        var text = Make("hello", MetafieldTypeEnum.Decimal);
        Assert.Equal((MetafieldTypeEnum.Unknown, null, null, null), (text.FieldType, text.DoubleValue, text.DateTimeValue, text.GuidValue));
        // An Unknown type from the caller stays Unknown, the typed value is still filled.
        var unknown = Make("7", MetafieldTypeEnum.Unknown);
        Assert.Equal((MetafieldTypeEnum.Unknown, 7d), (unknown.FieldType, unknown.DoubleValue));
    }

    [Fact]
    public void CreateSkipsIncompleteFieldsAndGivesStableIdsOnlyWhenAsked()
    {
        var factory = Factory();
        // An empty value, a blank name or a null field each yields null rather than an exception.
        Assert.Null(factory.Create(App, NodeId, Field("F", ""), true));
        Assert.Null(factory.Create(App, NodeId, Field(" ", "x"), true));
        Assert.Null(factory.Create(App, NodeId, (MetaField)null, true));
        // The list overload drops the same cases: B for its null value and the null entry. The
        // surviving entries keep their input order.
        Assert.Equal(["A"], factory.Create(App, NodeId, [Field("A", "x"), Field("B", null), null], true).Select(x => x.MetaFieldName));

        var field = Field("F", "x");
        // With false as the fifth argument, the id is derived from the inputs, so repeated calls
        // agree. The IsMetadataContent flag is part of what the id depends on, so changing the
        // flag changes the id.
        Assert.Equal(factory.Create(App, NodeId, field, true, false).Id, factory.Create(App, NodeId, field, true, false).Id);
        Assert.NotEqual(factory.Create(App, NodeId, field, true, false).Id, factory.Create(App, NodeId, field, false, false).Id);
        // Without the fifth argument, each call gets a fresh id.
        Assert.NotEqual(factory.Create(App, NodeId, field, true).Id, factory.Create(App, NodeId, field, true).Id);
    }

    [Fact]
    public void CreateFromMetaClassAppliesDeclaredTypesAndInfersUndeclaredFields()
    {
        // The declared sort orders are Amount 10, Signed 11, Owner 12, Active 13 and Note 14.
        var metaClass = Class(("Amount", MetafieldTypeEnum.Decimal), ("Signed", MetafieldTypeEnum.DateTime), ("Owner", MetafieldTypeEnum.Lookup),
            ("Active", MetafieldTypeEnum.Boolean), ("Note", MetafieldTypeEnum.Text));
        var owner = Guid.NewGuid();
        // Mail is not declared in the class and has Unknown as its type. Its DisplayName is set so
        // the test can check that it reaches MetadataObj.
        var extra = Field("Mail", "someone@example.org", MetafieldTypeEnum.Unknown);
        extra.DisplayName = "E-mail";

        // Amount is passed as Text but takes Decimal from the class. Active's "1" is read as true
        // because the class declares Boolean. Empty has no value and is dropped.
        var created = Factory().Create(App, NodeId, metaClass, [
            Field("Amount", "42", MetafieldTypeEnum.Text), Field("Signed", "2024-05-01"), Field("Owner", owner.ToString()),
            Field("Active", "1"), Field("Note", "12", MetafieldTypeEnum.Decimal), extra, Field("Empty", "")
        ]);

        // The output follows input order, with the undeclared Mail kept in place and Empty gone.
        Assert.Equal(["Amount", "Signed", "Owner", "Active", "Note", "Mail"], created.Select(x => x.MetaFieldName));
        var result = created.ToDictionary(x => x.MetaFieldName);
        // SortOrder 10 comes from the class, not from the input field.
        Assert.Equal((MetafieldTypeEnum.Decimal, 42d, 10), (result["Amount"].FieldType, result["Amount"].DoubleValue, result["Amount"].SortOrder));
        Assert.Equal(new DateTime(2024, 5, 1), result["Signed"].DateTimeValue);
        Assert.Equal(owner, result["Owner"].GuidValue);
        Assert.True(result["Active"].BooleanValue);
        // A declared text field is not inferred, whatever the value or the caller's type.
        Assert.Equal((MetafieldTypeEnum.Text, null, 14), (result["Note"].FieldType, result["Note"].DoubleValue, result["Note"].SortOrder));
        // An undeclared field falls back to inference and still carries its display name in
        // MetadataObj.
        Assert.Equal((MetafieldTypeEnum.Email, "E-mail"), (result["Mail"].FieldType, result["Mail"].MetadataObj.DisplayName));

        // A MetaClass built with no fields set yields no entities, even for a value that would be
        // inferred as Decimal.
        Assert.Empty(Factory().Create(App, NodeId, new MetaClass(), [Field("Amount", "42")]));
    }

    /// <summary>
    /// Each declared type refuses a value it cannot hold. Even text that parses as infinity is not
    /// accepted as numeric, and a very early date is not accepted as a datetime.
    /// </summary>
    [Theory]
    [InlineData(MetafieldTypeEnum.Decimal, "abc", "numeric")]
    [InlineData(MetafieldTypeEnum.Decimal, "Infinity", "numeric")]
    [InlineData(MetafieldTypeEnum.DateTime, "abc", "datetime")]
    [InlineData(MetafieldTypeEnum.DateTime, "1700-01-01", "datetime")]
    [InlineData(MetafieldTypeEnum.Lookup, "abc", "guid")]
    [InlineData(MetafieldTypeEnum.Boolean, "maybe", "boolean")]
    public void CreateFromMetaClassRefusesValuesThatDoNotFitTheDeclaredType(MetafieldTypeEnum type, string value, string expected)
    {
        // The exception message names the expected kind in lower case, as in "FieldValue must be
        // numeric.".
        var error = Assert.Throws<ArgumentException>(() => Factory().Create(App, NodeId, Class(("F", type)), [Field("F", value)]));
        Assert.Equal($"FieldValue must be {expected}.", error.Message);
    }

    // Suspected bug: the class-field lookup reads metaField.FieldName before the null check that is
    // meant to skip null entries (MetadataFactory.cs line 57 vs 59), so a null entry throws.
    [Fact]
    public void CreateFromMetaClassSkipsNullEntries()
    {
        var result = Factory().Create(App, NodeId, Class(("Amount", MetafieldTypeEnum.Decimal)), [null, Field("Amount", "42")]);

        Assert.Equal(42d, Assert.Single(result).DoubleValue);
    }

    [Fact]
    public async Task CreateMetadataContentsUsesTheMetaClassFoundByCodeOrElseInfers()
    {
        var factory = Factory();
        // "invoice" resolves from the configuration, so Amount becomes Decimal with the class's
        // sort order 2, and Note, declared Text, keeps "12" as text with no DoubleValue.
        var declared = (await factory.CreateMetadataContents(App, "invoice", NodeId, [Field("Amount", "42", MetafieldTypeEnum.Unknown), Field("Note", "12")]))
            .ToDictionary(x => x.MetaFieldName);
        Assert.Equal((MetafieldTypeEnum.Decimal, 42d, 2), (declared["Amount"].FieldType, declared["Amount"].DoubleValue, declared["Amount"].SortOrder));
        Assert.Equal((MetafieldTypeEnum.Text, null), (declared["Note"].FieldType, declared["Note"].DoubleValue));

        // "missing" resolves to no class, so "12" is inferred as Decimal, and rows made this way
        // are content rows.
        var inferred = Assert.Single(await factory.CreateMetadataContents(App, "missing", NodeId, [Field("Note", "12")]));
        Assert.Equal((MetafieldTypeEnum.Decimal, 12d, true), (inferred.FieldType, inferred.DoubleValue, inferred.IsMetadataContent));

        // Null fields give an empty result, not null.
        Assert.Empty(await factory.CreateMetadataContents(App, "invoice", NodeId, null));
    }

    [Fact]
    public async Task CreateMetaFieldsMergesStoredValuesIntoTheMetaClassInOrder()
    {
        var factory = Factory();
        // StringValue is set to "stale" while DoubleValue is 42, which shows that the merge writes
        // FieldValues from the typed column.
        var amount = new MetadataEntity { MetaFieldName = "Amount", FieldType = MetafieldTypeEnum.Decimal, DoubleValue = 42, StringValue = "stale" };
        var signed = new MetadataEntity
        {
            MetaFieldName = "Signed", FieldType = MetafieldTypeEnum.DateTime, SortOrder = 5, DateTimeValue = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc)
        };

        // This overload goes the other way: stored entities are merged into the MetaFields of the
        // class found by code.
        var merged = await factory.Create(App, "invoice", [amount, signed]);

        // Note (1) and Amount (2) follow the class order. Signed is not declared, so it comes
        // after them with its own sort order 5.
        Assert.Equal(["Note", "Amount", "Signed"], merged.Select(x => x.FieldName));
        // Note has no stored row, so its value is null. A UTC DateTime is written in round-trip
        // "O" form ending in Z.
        Assert.Equal([null, "42", "2024-05-01T10:00:00.0000000Z"], merged.Select(x => x.FieldValues));
        Assert.Equal(MetafieldTypeEnum.Decimal, merged[1].FieldType);

        // With no class found, each stored row becomes a field on its own.
        var plain = await factory.Create(App, "missing", [amount]);
        Assert.Equal(("Amount", "42"), (Assert.Single(plain).FieldName, plain[0].FieldValues));
    }

    [Fact]
    public void MetadataValidatorRefusesDuplicateFieldNamesOnly()
    {
        var validator = new MetadataValidator();
        var fields = new[] { Field("a", "1"), Field("b", "2"), Field("a", "3"), Field("c", "4"), Field("b", "5") };

        // Each repeated name is listed once, in order of first appearance, joined by commas right
        // after the prefix. The error is a plain Exception.
        var error = Assert.Throws<Exception>(() => validator.Validate(fields, "Duplicate: "));
        Assert.Equal("Duplicate: a,b", error.Message);

        // Repeated values under different names pass without an exception.
        validator.Validate([Field("a", "1"), Field("b", "1")], "Duplicate: ");
    }
}
