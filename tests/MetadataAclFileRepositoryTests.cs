/*
 * Exercises the metadata, access-list and file repositories taken from ServicesFixture. Each case
 * works under a fresh application id, so rows left by other tests never mix in. Metadata and
 * access items are saved per node and removed by lists of node ids. Then the remaining rows are
 * listed to show exactly what went. File patching is checked to write only the fields it is given,
 * and to refuse an id that does not exist.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata.Enums;

namespace Tests;

[Collection(nameof(ServicesFixture))]
public class MetadataAclFileRepositoryTests
{
    private readonly ServicesFixture _fixture;

    public MetadataAclFileRepositoryTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Decimal fields carry the number in DoubleValue and its text in StringValue, so both are
    /// filled.
    /// </summary>
    private static MetadataEntity Number(string name, double value) =>
        new() { MetaFieldName = name, FieldType = MetafieldTypeEnum.Decimal, DoubleValue = value, StringValue = value.ToString() };

    private static MetadataEntity Text(string name, string value) => new() { MetaFieldName = name, FieldType = MetafieldTypeEnum.Text, StringValue = value };

    private static ACLItemEntity Item(Guid nodeId, ObjectType type, string objectId, AccessType access, string code = null) =>
        new() { NodeId = nodeId, ObjectType = type, ObjectId = objectId, ObjectCode = code, AccessType = access };

    [Fact]
    public async Task MetadataIsDeletedByNode()
    {
        var repository = _fixture.Get<IMetadataRepository>();
        var app = Guid.NewGuid();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        await repository.SaveAsync(app, a, false, [Number("Amount", 15), Text("Title", "Report")]);
        await repository.SaveAsync(app, b, false, [Number("Amount", 5)]);

        // Two rows for a and one for b give 3 deleted rows, which are returned to the caller.
        Assert.Equal(3, (await repository.DeleteMetadataByNodeAsync(app, [a, b])).Count());
        // An empty query lists everything for the application, so emptiness shows that every row
        // of both nodes went.
        Assert.Empty(await repository.ListAllAsync(app, new MetadataQuery()));
    }

    [Fact]
    public async Task AccessItemsAreReplacedAndDeletedPerNode()
    {
        var repository = _fixture.Get<IACLItemRepository>();
        var app = Guid.NewGuid();
        Guid viewed = Guid.NewGuid(), edited = Guid.NewGuid(), managed = Guid.NewGuid(), full = Guid.NewGuid(), other = Guid.NewGuid();

        // One call saves items for several nodes at once. Each item carries its own NodeId.
        await repository.SaveAsync(app, [
            Item(viewed, ObjectType.User, "u1", AccessType.View), Item(viewed, ObjectType.User, "u9", AccessType.All),
            Item(edited, ObjectType.Role, "editors", AccessType.ModifyAndInherit),
            Item(managed, ObjectType.User, Guid.NewGuid().ToString(), AccessType.FullControlAndInherit, "alice"),
            Item(full, ObjectType.Role, "r-id", AccessType.All, "admins"),
            Item(other, ObjectType.Role, "u1", AccessType.All)]);
        // Saving a node's items again replaces them: u9 loses its access to viewed.
        await repository.SaveAsync(app, viewed, [Item(Guid.Empty, ObjectType.User, "u1", AccessType.View)]);

        // Only u1 remains on viewed after the replacing save.
        Assert.Equal(["u1"], (await repository.ListByNodeAsync(app, viewed)).Select(x => x.ObjectId));

        await repository.DeleteByNodesAsync(app, [viewed, edited]);
        // Both sides are sorted because the listing's order is not fixed. The three nodes not
        // named in the delete keep their items.
        Assert.Equal(new[] { managed, full, other }.Order(), (await repository.ListNodeIdsAsync(app, new AclQueryModel())).Order());
    }

    [Fact]
    public async Task FilePatchWritesTheGivenFieldsAndIsRefusedOnAMissingFile()
    {
        var repository = _fixture.Get<IFileRepository>();
        var app = Guid.NewGuid();
        Guid owner = Guid.NewGuid(), reader = Guid.NewGuid(), folderId = Guid.NewGuid();
        // The folder is inserted directly through the data context so the new file has a real
        // parent for ParentId.
        var context = _fixture.Get<FileMngDataContext>();
        context.NodeEntities.Add(new NodeEntity { Id = folderId, ApplicationId = app, Name = "Docs", Code = "docs", CompletePath = folderId.ToString(), CompleteName = "Docs", NodeTypeObj = NodeTypeEnum.Folder });
        await context.SaveChangesAsync();
        var label = new LabelsObj { ObjectCode = "red", ObjectName = "Red" };

        var created = await repository.CreateAsync(app, new FileEntity
        {
            Name = "a.pdf", ParentId = folderId, LabelsObjs = [label], FileUrl = "ignored",
            FileMetadataObject = new FileMetadata { FileName = "a.pdf", AbsoluteUri = "https://cdn.example/a.pdf" },
            ACLObject = new ACLObject { ACLItems = [new ACLItem(reader.ToString(), null, ObjectType.User, AccessType.View)] },
        }, owner);

        // The patch gives only Description and an empty ACLObject. Name and ParentId keep their
        // created values, and LastModifiedByUserId becomes the patching user, reader, not the
        // owner.
        var patched = await repository.PatchUpdateAsync(app, created.Id, new FileEntity { Description = "signed", ACLObject = new ACLObject() }, reader);
        Assert.Equal(("a.pdf", "signed", folderId, reader), (patched.Name, patched.Description, patched.ParentId.Value, patched.LastModifiedByUserId.Value));
        // An id with no file throws NotFoundException instead of creating one.
        await Assert.ThrowsAsync<NotFoundException>(() => repository.PatchUpdateAsync(app, Guid.NewGuid(), new FileEntity(), reader));
    }
}
