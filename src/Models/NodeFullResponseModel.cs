using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Models;

/// <summary>A node as the callers get it: its fields, its place in the tree and what the user may do with it.</summary>
public class NodeFullResponseModel : NodeBaseEntity
{
    public string FileUrl { get; set; }

    public bool HasChildren { get; set; }

    public bool AllowToView { get; set; }

    public bool AllowToMove { get; set; }

    public bool AllowToDelete { get; set; }

    public bool AllowToModify { get; set; }

    public bool AllowToSharing { get; set; }

    public bool AllowToSetPermission { get; set; }

    public bool AllowToChangeOwner { get; set; }

    public bool AllowToSetRoleMapping { get; set; }

    public List<SimpleNodeBaseResponseModel> Ancestors { get; set; }

    public List<SimpleNodeBaseResponseModel> Descendants { get; set; }
}

/// <summary>A node in a list of ancestors or descendants.</summary>
public class SimpleNodeBaseResponseModel
{
    public Guid Id { get; set; }

    public Guid ApplicationId { get; set; }

    public string Type { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public Guid? ParentId { get; set; }

    public string CompletePath { get; set; }
}
