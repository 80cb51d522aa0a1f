/*
 * Holds the columns that node-like rows share: naming and parent, publishing window, owner,
 * relations, search, workflow and JSON-backed values. Seven values are kept in two forms: a mapped
 * string column and a NotMapped object view, each backed by a private field. Whichever side was
 * assigned last is the source and the other is cleared. The object is parsed from the text on
 * first read and cached, and while an object is cached the string column is serialised from it.
 * Two more NotMapped views read NodeType and Status as enums.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>
/// The columns that nodes, files, work-content versions and node models share. Each object-valued
/// property is kept in the string column beside it: reading the column gives the object's JSON.
/// </summary>
public abstract class NodeBaseEntity : AggregateRoot, IACLBaseEntity, INodeRelationBase, IOwnerEntity,
    ICompletePathEntity, ICompleteNameEntity, ICompleteCodeEntity
{
    /// <summary>
    /// Raw JSON of each string column. It is null while the matching cached object is the live
    /// copy, because setting an object clears its text.
    /// </summary>
    private string _acl, _metadataJson, _metadataContentJson, _labelsJson, _fileMetadata, _relatedRoleCode, _relatedObjectIds;
    /// <summary>
    /// Cached object views. Each is null until first parsed or set, and is reset whenever the
    /// matching string column is assigned.
    /// </summary>
    private ACLObject _aclObject;
    private List<MetaField> _metadataObj, _metadataContentObj;
    private List<LabelsObj> _labelsObjs;
    private FileMetadata _fileMetadataObject;
    private List<string> _relatedRoleCodeObjects, _relatedObjectIdList;

    public string Type { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public Guid? ParentId { get; set; }

    public string Description { get; set; }

    public int? SortOrder { get; set; }

    public string LanguageCode { get; set; }

    public string Status { get; set; }

    public string Content { get; set; }

    public string ImageUrl { get; set; }

    public string MappedId { get; set; }

    public string MappedPath { get; set; }

    public string MappedInfoJson { get; set; }

    public string MetaContentType { get; set; }

    public bool? IsPublish { get; set; }

    public DateTime? PublishOnDate { get; set; }

    public DateTime? PublishStartDate { get; set; }

    public DateTime? PublishEndDate { get; set; }

    public string NodeType { get; set; }

    public Guid? OwnerId { get; set; }

    public Guid? ObjectId { get; set; }

    public string ObjectType { get; set; }

    public Guid? RelatedBaseCategory { get; set; }

    public Guid? RelatedFondId { get; set; }

    public Guid? RelatedArchiveTypeId { get; set; }

    public Guid? RelatedRecordCollectionId { get; set; }

    public Guid? RelatedRecordId { get; set; }

    public Guid? RelatedProjectId { get; set; }

    public Guid? RelatedTaskId { get; set; }

    public Guid? RelatedRespartnerId { get; set; }

    public Guid? RelatedObject1 { get; set; }

    public string RelatedObject1Type { get; set; }

    public Guid? RelatedObject2 { get; set; }

    public string RelatedObject2Type { get; set; }

    public Guid? RelatedFileId { get; set; }

    public string RelatedObjsJson { get; set; }

    public string Keywords { get; set; }

    public bool? IsSearchable { get; set; }

    public string CompleteCode { get; set; }

    public string CompleteName { get; set; }

    public string CompletePath { get; set; }

    public int? c_left { get; set; }

    public int? c_right { get; set; }

    public int? c_level { get; set; }

    public bool IsDeleted { get; set; }

    public string WorkflowState { get; set; }

    public string WorkflowStatus { get; set; }

    /// <summary>
    /// Worked case: set ACLObject, then read ACL, and the object's JSON comes back. Assign ACL a
    /// string, then read ACLObject, and that text is parsed once and cached. The six columns below
    /// follow the same rule.
    /// </summary>
    public string ACL { get => Json(_aclObject, _acl); set { _acl = value; _aclObject = null; } }

    public string MetadataJson { get => Json(_metadataObj, _metadataJson); set { _metadataJson = value; _metadataObj = null; } }

    public string MetadataContentJson { get => Json(_metadataContentObj, _metadataContentJson); set { _metadataContentJson = value; _metadataContentObj = null; } }

    public string LabelsJson { get => Json(_labelsObjs, _labelsJson); set { _labelsJson = value; _labelsObjs = null; } }

    public string FileMetadata { get => Json(_fileMetadataObject, _fileMetadata); set { _fileMetadata = value; _fileMetadataObject = null; } }

    public string RelatedRoleCode { get => Json(_relatedRoleCodeObjects, _relatedRoleCode); set { _relatedRoleCode = value; _relatedRoleCodeObjects = null; } }

    public string RelatedObjectIds { get => Json(_relatedObjectIdList, _relatedObjectIds); set { _relatedObjectIds = value; _relatedObjectIdList = null; } }

    /// <summary>
    /// Blank text gives null and caches nothing, so each later read tries to parse again. The
    /// returned object is shared, so editing it in place changes what ACL returns next without any
    /// setter call.
    /// </summary>
    [NotMapped]
    public ACLObject ACLObject { get => _aclObject ??= Object<ACLObject>(_acl); set { _aclObject = value; _acl = null; } }

    [NotMapped]
    public List<MetaField> MetadataObj { get => _metadataObj ??= Object<List<MetaField>>(_metadataJson); set { _metadataObj = value; _metadataJson = null; } }

    [NotMapped]
    public List<MetaField> MetadataContentObj { get => _metadataContentObj ??= Object<List<MetaField>>(_metadataContentJson); set { _metadataContentObj = value; _metadataContentJson = null; } }

    [NotMapped]
    public List<LabelsObj> LabelsObjs { get => _labelsObjs ??= Object<List<LabelsObj>>(_labelsJson); set { _labelsObjs = value; _labelsJson = null; } }

    [NotMapped]
    public FileMetadata FileMetadataObject { get => _fileMetadataObject ??= Object<FileMetadata>(_fileMetadata); set { _fileMetadataObject = value; _fileMetadata = null; } }

    [NotMapped]
    public List<string> RelatedRoleCodeObjects { get => _relatedRoleCodeObjects ??= Object<List<string>>(_relatedRoleCode); set { _relatedRoleCodeObjects = value; _relatedRoleCode = null; } }

    [NotMapped]
    public List<string> RelatedObjectIdList { get => _relatedObjectIdList ??= Object<List<string>>(_relatedObjectIds); set { _relatedObjectIdList = value; _relatedObjectIds = null; } }

    [NotMapped]
    public NodeTypeEnum? NodeTypeObj
    {
        // Text matching a member name in any letter case parses, and null or unknown text gives
        // null. Numeric text such as "7" also parses, to (NodeTypeEnum)7, even when no member has
        // that value.
        get => Enum.TryParse<NodeTypeEnum>(NodeType, true, out var value) ? value : null;
        // The setter writes the member name, so a value parsed from numeric text is stored back as
        // its name, or as the number when it is undefined.
        set => NodeType = value?.ToString();
    }

    [NotMapped]
    public NodeStatusEnum? StatusObj
    {
        // Same parsing rules as NodeTypeObj, applied to Status.
        get => Enum.TryParse<NodeStatusEnum>(Status, true, out var value) ? value : null;
        set => Status = value?.ToString();
    }

    /// <summary>
    /// A cached object is serialised again on every read. The column text can then differ in
    /// spacing, property order or escaping from the JSON that was stored, even when the object is
    /// unchanged.
    /// </summary>
    private static string Json(object value, string json) => value != null ? JsonSerializer.Serialize(value) : json;

    /// <summary>
    /// Text that is not valid JSON for T makes the property getter throw JsonException.
    /// </summary>
    private static T Object<T>(string json) where T : class => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json);
}
