/*
 * Implements IFileModelFactory with only an empty parameterless constructor and no other members.
 */
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.ModelFactory
{
    public class FileModelFactory : IFileModelFactory
    {
        public FileModelFactory()
        {

        }
    }
}
