using GALREVAN.Framework.Business.SortFilters;
using GALREVAN.FileManagementService.Common.Constants;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Models.Cache;
using GALREVAN.FileManagementService.Models.Node;

namespace GALREVAN.FileManagementService.Business.ModelFactory
{
    /// <summary>
    /// Has no dependencies or members of its own. It exists only to satisfy IFileModelFactory.
    /// </summary>
    public class FileModelFactory : IFileModelFactory
    {
        public FileModelFactory()
        {

        }
    }
}
