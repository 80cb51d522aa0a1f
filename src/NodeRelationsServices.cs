using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business;

using GALREVAN.FileManagementService.Models;

public partial class NodeRelationsService : INodeRelationsService
{
}
