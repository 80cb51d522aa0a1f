/*
 * Holds one metadata value of a node in separate typed value columns, with an IsMetadataContent
 * flag that MetadataRepository uses to filter reads, replaces and deletes. Two NotMapped
 * properties give typed views over JSON columns, and four more NotMapped values are left out of
 * storage.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>One metadata value of a node, typed by its field type.</summary>
public class MetadataEntity : AggregateRoot
{
    public Guid NodeId { get; set; }

    public string MetaFieldName { get; set; }

    public MetafieldTypeEnum FieldType { get; set; }

    public bool IsCultureSpecific { get; set; }

    public string LanguageName { get; set; }

    public bool BooleanValue { get; set; }

    public double? DoubleValue { get; set; }

    public DateTime? DateTimeValue { get; set; }

    public string StringValue { get; set; }

    public Guid? GuidValue { get; set; }

    public bool IsMetadataContent { get; set; }

    public string FieldValueTexts { get; set; }

    public int? SortOrder { get; set; }

    public string FieldSelectionValueJson { get; set; }

    public string MetadataJson { get; set; }

    /// <summary>
    /// MetadataRepository builds its Dapper column lists from the EF Core model, so it never writes
    /// or reads these four or the two JSON views below.
    /// </summary>
    [NotMapped]
    public string Code { get; set; }

    [NotMapped]
    public string Name { get; set; }

    [NotMapped]
    public string Description { get; set; }

    [NotMapped]
    public string MetadataContentJson { get; set; }

    [NotMapped]
    public List<string> FieldSelectionValues
    {
        // Each get parses the JSON again, so adding to the returned list leaves
        // FieldSelectionValueJson unchanged until the list is assigned back. Blank JSON reads as
        // null, and assigning null clears the column.
        get => string.IsNullOrWhiteSpace(FieldSelectionValueJson) ? null : JsonSerializer.Deserialize<List<string>>(FieldSelectionValueJson);
        set => FieldSelectionValueJson = value == null ? null : JsonSerializer.Serialize(value);
    }

    [NotMapped]
    public MetaField MetadataObj
    {
        // Same pattern: each read returns a fresh MetaField copy, and edits to it are lost unless
        // it is set again.
        get => string.IsNullOrWhiteSpace(MetadataJson) ? null : JsonSerializer.Deserialize<MetaField>(MetadataJson);
        set => MetadataJson = value == null ? null : JsonSerializer.Serialize(value);
    }
}
