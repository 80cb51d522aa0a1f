namespace GALREVAN.FileManagementService.Models;

/// <summary>Whether a node id asked for exists.</summary>
public class NodeIdsExistResponseModel
{
    public Guid Id { get; set; }

    public bool IsExist { get; set; }
}
