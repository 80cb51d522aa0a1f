using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Models;

/// <summary>An object relation as the callers send and get it: the relation's fields, which the service maps by name.</summary>
public class ObjectRelationModel : ObjectRelationEntity
{
}
