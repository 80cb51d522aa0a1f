using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities;

/// <summary>A relation of a node.</summary>
public class NodeRelationsEntity : AggregateRoot
{
}
