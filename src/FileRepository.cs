using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// Files are the node rows whose NodeType is File. Reads leave out soft-deleted files; a file's
/// FileUrl is read from its FileMetadataObject.AbsoluteUri. FileUrl and StorageProvider have no
/// column, so only AbsoluteUri keeps a URL. A file's access items are kept in the access-item table
/// too, as for other nodes.
/// </summary>
public class FileRepository : FileMngBaseRepository<NodeEntity>, IFileRepository
{
    private static readonly string FileNodeType = NodeTypeEnum.File.ToString();

    public FileRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver)
        : base(dbContext, dbConnectionStringResolver)
    {
    }

    #region Read methods

    public async Task<FileEntity> FindAsync(Guid applicationId, Guid id) =>
        ToFile(await Files(applicationId).FirstOrDefaultAsync(x => x.Id == id));

    public async Task<FileEntity> FindByNameAsync(Guid applicationId, Guid parentId, string name) =>
        ToFile(await Files(applicationId).FirstOrDefaultAsync(x => x.ParentId == parentId && x.Name == name));

    public Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel queryModel) => GetPageAsync(Files(applicationId), queryModel);

    /// <summary>Files of every application in the default database.</summary>
    public Task<Pagination<FileEntity>> GetAllAsync(FileQueryModel queryModel) => GetPageAsync(Files(null), queryModel);

    /// <summary>The files the actor can see that carry one of the labels (its ObjectId, ObjectCode or ObjectName).</summary>
    public async Task<IEnumerable<FileEntity>> ListByLabelsdAsync(Guid applicationId, IEnumerable<string> labels, RequestUser actor)
    {
        var wanted = labels?.ToHashSet() ?? new HashSet<string>();
        var files = await VisibleTo(Files(applicationId), applicationId, actor).Where(x => x.LabelsJson != null).ToListAsync();
        return files.Where(x => x.LabelsObjs != null && x.LabelsObjs.Any(l => wanted.Contains(l.ObjectId) || wanted.Contains(l.ObjectCode) || wanted.Contains(l.ObjectName)))
            .Select(ToFile).ToList();
    }

    /// <summary>Files others own that have an access item for the actor or one of the actor's roles.</summary>
    public async Task<IEnumerable<FileEntity>> ListBySharedAsync(Guid applicationId, RequestUser actor)
    {
        var items = AccessItemsOf(applicationId, actor);
        return await ListAsync(Files(applicationId).Where(x => x.OwnerId != actor.UserId && items.Any(a => a.NodeId == x.Id)));
    }

    public Task<IEnumerable<FileEntity>> ListByOwnerAsync(Guid applicationId, Guid userId) => ListAsync(Files(applicationId).Where(x => x.OwnerId == userId));

    [Obsolete("This method wasn't used anymore. Use GetAllAsync method instead.")]
    public Task<IEnumerable<FileEntity>> ListByObjectAsync(Guid applicationId, Guid objectId) => ListAsync(Files(applicationId).Where(x => x.ObjectId == objectId));

    /// <summary>A null parentId lists the files at the root.</summary>
    public Task<IEnumerable<FileEntity>> ListByParentAsync(Guid applicationId, Guid? parentId) => ListAsync(Files(applicationId).Where(x => x.ParentId == parentId));

    public Task<IEnumerable<FileEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> fileIds, FileQueryModel model)
    {
        var ids = fileIds?.ToList() ?? new List<Guid>();
        return ListAsync(Filter(Files(applicationId).Where(x => ids.Contains(x.Id)), model));
    }

    public Task<IEnumerable<FileEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> fileIds) => ListByIdsAsync(applicationId, fileIds, null);

    /// <summary>One page (20 by default) of the files that match the query and that the actor can see.</summary>
    public async Task<IEnumerable<FileEntity>> ListAllAsync(Guid applicationId, FileQueryModel queryModel, RequestUser actor) =>
        (await GetPageAsync(VisibleTo(Files(applicationId), applicationId, actor), queryModel)).Content;

    /// <summary>The distinct labels of the files the user owns.</summary>
    public async Task<IEnumerable<LabelsObj>> ListLabelsByUserAsync(Guid applicationId, Guid userId)
    {
        var files = await Files(applicationId).Where(x => x.OwnerId == userId && x.LabelsJson != null).ToListAsync();
        return files.Where(x => x.LabelsObjs != null).SelectMany(x => x.LabelsObjs).Distinct().ToList();
    }

    #endregion

    #region Write methods

    public async Task<FileEntity> CreateAsync(Guid applicationId, FileEntity obj, Guid actorId)
    {
        var node = AutoMapperUtils.AutoMap<FileEntity, NodeEntity>(obj);
        node.Id = node.Id == Guid.Empty ? Guid.NewGuid() : node.Id;
        node.ApplicationId = applicationId;
        node.NodeTypeObj = NodeTypeEnum.File;
        node.IsDeleted = false;
        node.OwnerId ??= actorId;
        node.CreateTracking(actorId);
        node.UpdateTracking(actorId);
        await FillCompletePathAsync(applicationId, node);
        qc.NodeEntities.Add(node);
        await ReplaceAclItemsAsync(applicationId, node);
        await qc.SaveChangesAsync();
        return ToFile(node);
    }

    /// <summary>Writes every field of obj onto the stored file; only its creation fields stay.</summary>
    public async Task<FileEntity> UpdateAsync(Guid applicationId, FileEntity obj, Guid actorId)
    {
        var stored = await FindStoredAsync(applicationId, obj.Id, false);
        var node = AutoMapperUtils.AutoMap<FileEntity, NodeEntity>(obj);
        node.ApplicationId = applicationId;
        node.NodeTypeObj = NodeTypeEnum.File;
        node.IsDeleted = false;
        node.OwnerId ??= stored.OwnerId;
        node.CreatedByUserId = stored.CreatedByUserId;
        node.CreatedOnDate = stored.CreatedOnDate;
        node.UpdateTracking(actorId);
        await FillCompletePathAsync(applicationId, node);
        qc.Entry(stored).CurrentValues.SetValues(node);
        await ReplaceAclItemsAsync(applicationId, stored);
        await qc.SaveChangesAsync();
        return ToFile(stored);
    }

    /// <summary>Writes the fields of fileEntity that are not null; the others keep their stored value.</summary>
    public async Task<FileEntity> PatchUpdateAsync(Guid applicationId, Guid fileId, FileEntity fileEntity, Guid actorId)
    {
        var stored = await PatchAsync(applicationId, fileId, fileEntity, actorId);
        await qc.SaveChangesAsync();
        return ToFile(stored);
    }

    /// <summary>Patches each file by its Id, in one SaveChanges.</summary>
    public async Task<IEnumerable<FileEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<FileEntity> files, Guid actorId)
    {
        var stored = new List<NodeEntity>();
        foreach (var file in files ?? Enumerable.Empty<FileEntity>())
        {
            stored.Add(await PatchAsync(applicationId, file.Id, file, actorId));
        }

        await qc.SaveChangesAsync();
        return stored.Select(ToFile).ToList();
    }

    public async Task<IEnumerable<FileEntity>> AddRelationsAsync(Guid applicationId, IEnumerable<FileObjectsRelation> fileRelations, Guid actorId)
    {
        var stored = new List<NodeEntity>();
        foreach (var relation in fileRelations ?? Enumerable.Empty<FileObjectsRelation>())
        {
            var file = await FindStoredAsync(applicationId, relation.FileId, false);
            file.ObjectId = relation.ObjectId;
            file.ObjectType = relation.ObjectType;
            NodeBaseExtensions.FillRelationInfo(file);
            file.UpdateTracking(actorId);
            stored.Add(file);
        }

        await qc.SaveChangesAsync();
        return stored.Distinct().Select(ToFile).ToList();
    }

    /// <summary>Soft delete: sets IsDeleted. A file already deleted (e.g. through its node) is returned as is.</summary>
    public async Task<FileEntity> DeleteAsync(Guid applicationId, Guid id)
    {
        var file = await FindStoredAsync(applicationId, id, true);
        file.IsDeleted = true;
        await qc.SaveChangesAsync();
        return ToFile(file);
    }

    /// <summary>Soft-deletes the files found among the ids and returns their ids.</summary>
    public async Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, Guid[] id)
    {
        var ids = id?.ToList() ?? new List<Guid>();
        ChangeDatabase(applicationId);
        var files = await qc.NodeEntities.Where(x => x.ApplicationId == applicationId && x.NodeType == FileNodeType && !x.IsDeleted && ids.Contains(x.Id)).ToListAsync();
        files.ForEach(x => x.IsDeleted = true);
        await qc.SaveChangesAsync();
        return files.Select(x => x.Id).ToList();
    }

    #endregion

    #region Helpers

    private static FileEntity ToFile(NodeEntity node)
    {
        var file = AutoMapperUtils.AutoMap<NodeEntity, FileEntity>(node);
        if (file != null)
        {
            file.FileUrl = node.FileMetadataObject?.AbsoluteUri;
        }

        return file;
    }

    /// <summary>The files that are not deleted, of one application or (null) of all.</summary>
    private IQueryable<NodeEntity> Files(Guid? applicationId)
    {
        ChangeDatabase(applicationId ?? Guid.Empty);
        var files = qc.NodeEntities.AsNoTracking().Where(x => x.NodeType == FileNodeType && !x.IsDeleted);
        return applicationId.HasValue ? files.Where(x => x.ApplicationId == applicationId.Value) : files;
    }

    /// <summary>The stored (tracked) file, deleted ones too when includeDeleted; NotFoundException when there is none.</summary>
    private async Task<NodeEntity> FindStoredAsync(Guid applicationId, Guid id, bool includeDeleted)
    {
        ChangeDatabase(applicationId);
        return await qc.NodeEntities.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id && x.NodeType == FileNodeType && (includeDeleted || !x.IsDeleted))
               ?? throw new NotFoundException("FileNotFound");
    }

    private async Task<IEnumerable<FileEntity>> ListAsync(IQueryable<NodeEntity> files) =>
        (await files.OrderBy(x => x.Name).ToListAsync()).Select(ToFile).ToList();

    private async Task<Pagination<FileEntity>> GetPageAsync(IQueryable<NodeEntity> files, FileQueryModel queryModel)
    {
        queryModel ??= new FileQueryModel();
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
        var page = await Filter(files, queryModel).GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, BuildSortExpression(queryModel));
        return new Pagination<FileEntity>(page.Content.Select(ToFile).ToList(), page.TotalRecords, page.CurrentPage, page.PageSize);
    }

    private static IQueryable<NodeEntity> Filter(IQueryable<NodeEntity> files, FileQueryModel model)
    {
        if (model == null)
        {
            return files;
        }

        if (model.ParentId.HasValue)
        {
            files = files.Where(x => x.ParentId == model.ParentId);
        }

        if (model.OwnerId.HasValue)
        {
            files = files.Where(x => x.OwnerId == model.OwnerId);
        }

        if (model.Id.HasValue)
        {
            files = files.Where(x => x.Id == model.Id.Value);
        }

        if (model.ListId != null && model.ListId.Any())
        {
            var ids = model.ListId.ToList();
            files = files.Where(x => ids.Contains(x.Id));
        }

        if (model.IsPublish.HasValue)
        {
            files = files.Where(x => x.IsPublish == model.IsPublish);
        }

        if (!string.IsNullOrWhiteSpace(model.FullTextSearch))
        {
            files = files.Where(x => x.Name.Contains(model.FullTextSearch));
        }

        return files;
    }

    /// <summary>The application's access items for the actor (ObjectId or ObjectCode) or one of the actor's roles.</summary>
    private IQueryable<ACLItemEntity> AccessItemsOf(Guid applicationId, RequestUser actor)
    {
        var userId = actor.UserId.ToString();
        var userCode = actor.UserName ?? userId;
        var roles = actor.ListRoles ?? new List<string>();
        return qc.ACLItemEntities.Where(a => a.ApplicationId == applicationId &&
            ((a.ObjectType == ObjectType.User && (a.ObjectId == userId || a.ObjectCode == userCode)) ||
             (a.ObjectType == ObjectType.Role && (roles.Contains(a.ObjectId) || roles.Contains(a.ObjectCode)))));
    }

    /// <summary>A super user sees every file; others see the files they own or that have an access item for them.</summary>
    private IQueryable<NodeEntity> VisibleTo(IQueryable<NodeEntity> files, Guid applicationId, RequestUser actor)
    {
        if (actor.IsSuperUser)
        {
            return files;
        }

        var items = AccessItemsOf(applicationId, actor);
        return files.Where(x => x.OwnerId == actor.UserId || items.Any(a => a.NodeId == x.Id));
    }

    private async Task<NodeEntity> PatchAsync(Guid applicationId, Guid fileId, FileEntity patch, Guid actorId)
    {
        var stored = await FindStoredAsync(applicationId, fileId, false);
        foreach (var property in qc.Entry(stored).Properties)
        {
            var info = property.Metadata.PropertyInfo;
            // Key, application, IsDeleted and creation fields are not patched; value types that
            // can't be null can't say "leave it" either.
            if (info == null || property.Metadata.IsKey() || (info.PropertyType.IsValueType && Nullable.GetUnderlyingType(info.PropertyType) == null) ||
                info.Name is nameof(NodeEntity.CreatedByUserId) or nameof(NodeEntity.CreatedOnDate))
            {
                continue;
            }

            var value = typeof(FileEntity).GetProperty(info.Name)?.GetValue(patch);
            if (value != null)
            {
                info.SetValue(stored, value);
            }
        }

        stored.NodeTypeObj = NodeTypeEnum.File;
        stored.UpdateTracking(actorId);
        await FillCompletePathAsync(applicationId, stored);
        if (patch.ACLObject != null)
        {
            await ReplaceAclItemsAsync(applicationId, stored);
        }

        return stored;
    }

    private async Task FillCompletePathAsync(Guid applicationId, NodeEntity node)
    {
        ChangeDatabase(applicationId);
        var parent = node.ParentId.HasValue
            ? await qc.NodeEntities.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == node.ParentId.Value)
            : null;
        node.FillCompletePathInfo(parent);
    }

    /// <summary>Replaces the node's rows in the access-item table with the items of its ACLObject (saved with the next SaveChanges).</summary>
    private async Task ReplaceAclItemsAsync(Guid applicationId, NodeEntity node)
    {
        qc.ACLItemEntities.RemoveRange(await qc.ACLItemEntities.Where(x => x.ApplicationId == applicationId && x.NodeId == node.Id).ToListAsync());
        qc.ACLItemEntities.AddRange((node.ACLObject?.ACLItems ?? new List<ACLItem>()).Select(x => new ACLItemEntity(applicationId, node.Id, x)));
    }

    #endregion
}
