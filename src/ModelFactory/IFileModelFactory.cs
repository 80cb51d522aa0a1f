/*
 * Declares no members; registration maps it to a scoped FileModelFactory.
 */
namespace GALREVAN.FileManagementService.Business.ModelFactory;

public interface IFileModelFactory
{
}
