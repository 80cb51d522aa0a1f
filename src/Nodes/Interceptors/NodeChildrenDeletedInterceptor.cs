/*
 * Runs before a node is deleted and stops the deletion by throwing InvalidOperationException with
 * "FolderContainsChildren" when the node still has anything under it. A null node passes through
 * with no checks. Child nodes are checked first, then the file repository is asked whether any
 * file has the node as its parent.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Configuration;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using Microsoft.Extensions.Logging;

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors;

public class NodeChildrenDeletedInterceptor : INodeBeforeDeletedInterceptor
{
    private readonly INodeRepository _nodeRepository;
    private readonly IFileRepository _fileRepository;

    public int Order { get; set; } = 1;

    public NodeChildrenDeletedInterceptor(INodeRepository nodeRepository, IFileRepository fileRepository)
    {
        _nodeRepository = nodeRepository;
        _fileRepository = fileRepository;
    }

    public async Task Intercept(Guid applicationId, NodeEntity? node, RequestUser actor)
    {
        // if no object is removed, it just returns
        if (node == null) return;

        var isContainsChildren = await _nodeRepository.ContainsChild(applicationId, node.Id);
        if (isContainsChildren) throw new InvalidOperationException("FolderContainsChildren");

        // PageSize 1 is enough because only whether a file exists matters; either a nonzero total
        // or a returned item blocks the delete.
        var children = await _fileRepository.GetAllAsync(applicationId, new FileQueryModel { PageSize = 1, ParentId = node.Id });
        if (children.TotalRecords != 0 || children.Content.Any()) throw new InvalidOperationException("FolderContainsChildren");
    }
}
