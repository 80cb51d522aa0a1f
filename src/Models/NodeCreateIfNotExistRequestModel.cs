using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Models;

/// <summary>A node to find by code, or to create with its whole path ("a/b/c" codes, "A/B/C" names).</summary>
public class NodeCreateIfNotExistRequestModel
{
    public string Code { get; set; }

    public string Name { get; set; }

    public string CompleteCode { get; set; }

    public string CompleteName { get; set; }

    public string Description { get; set; }

    public string ImageUrl { get; set; }

    public List<LabelsObj> LabelsObjs { get; set; }
}
