/*
 * Declares no members, so implementers take on no contract from it.
 */
namespace GALREVAN.FileManagementService.Business;

public interface IFolderService
{
}
