/*
 * Declares no members; registration resolves it to the same scoped DirectQueryNodeRepository that
 * serves INodeRepository.
 */
namespace GALREVAN.FileManagementService.Business;

public interface IFolderRepository
{
}
