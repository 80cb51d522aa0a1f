namespace GALREVAN.FileManagementService.Models;

/// <summary>Filters on the related objects a node holds in its RelatedObjsJson column.</summary>
public class RelationQueryModel
{
    public IEnumerable<string> ObjectIds { get; set; }

    public IEnumerable<string> ObjectTypes { get; set; }

    public IEnumerable<string> ObjectNames { get; set; }

    public IEnumerable<string> ObjectCodes { get; set; }

    public IEnumerable<string> ObjectContents { get; set; }

    public IEnumerable<string> ObjectKeywords { get; set; }
}
