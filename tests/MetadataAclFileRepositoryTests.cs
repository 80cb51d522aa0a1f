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
using GALREVAN.Metadata.Models.Query;

namespace Tests;

[Collection(nameof(ServicesFixture))]
public class MetadataAclFileRepositoryTests
{
    private readonly ServicesFixture _fixture;

    public MetadataAclFileRepositoryTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    private static MetadataEntity Number(string name, double value) =>
        new() { MetaFieldName = name, FieldType = MetafieldTypeEnum.Decimal, DoubleValue = value, StringValue = value.ToString() };

    private static MetadataEntity Text(string name, string value) => new() { MetaFieldName = name, FieldType = MetafieldTypeEnum.Text, StringValue = value };

    private static ACLItemEntity Item(Guid nodeId, ObjectType type, string objectId, AccessType access, string code = null) =>
        new() { NodeId = nodeId, ObjectType = type, ObjectId = objectId, ObjectCode = code, AccessType = access };

    private static MetadataQuery AmountAtLeast(double value) => new()
    {
        MetaDataQueries = [new() { LinkCombineOperators = "AND", Filters = [new() { FieldName = "Amount", LinkCombineOperators = "AND", Compare = [new() { FieldOperator = "GE", DataType = "NUMBER", FieldValues = value.ToString() }] }] }],
    };

    [Fact]
    public async Task MetadataIsSavedPerNodeAndKindListedFilteredAndDeleted()
    {
        var repository = _fixture.Get<IMetadataRepository>();
        var app = Guid.NewGuid();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        await repository.SaveAsync(app, a, false, [Number("Amount", 15), Text("Title", "Report")]);
        await repository.SaveAsync(app, a, true, [Text("Summary", "short")]);
        await repository.SaveAsync(app, b, false, [Number("Amount", 5)]);
        // Saving one kind again replaces only that kind of the node's rows.
        var saved = await repository.SaveAsync(app, a, false, [Number("Amount", 20), Text("Title", "Report")]);

        Assert.All(saved, x => Assert.Equal((app, a, false), (x.ApplicationId, x.NodeId, x.IsMetadataContent)));
        Assert.Equal(3, (await repository.ListByParentAsync(app, a)).Count());
        Assert.Equal(["Summary"], (await repository.ListAllAsync(app, a, true)).Select(x => x.MetaFieldName));
        Assert.Equal(20, (await repository.FindMetadataByFieldNameAsync(app, a, "Amount")).DoubleValue);
        Assert.Equal("short", (await repository.FindMetadataContentByFieldNameAsync(app, a, "Summary")).StringValue);
        Assert.Null(await repository.FindMetadataByFieldNameAsync(app, a, "Summary"));
        Assert.Single(await repository.ListMetadataContentByFieldNamesAsync(app, a, ["Summary", "Title"]));
        Assert.Empty(await repository.ListByParentAsync(Guid.NewGuid(), a));

        // The metadata filter keeps the nodes with Amount >= 10; ListAllAsync returns their rows.
        Assert.Equal([a], await repository.ListNodeIdsAsync(app, AmountAtLeast(10)));
        Assert.Equal([a, b], (await repository.ListNodeIdsAsync(app, AmountAtLeast(1))).OrderBy(x => x != a));
        var rows = await repository.ListAllAsync(app, new MetadataQuery { IsMetadataContent = false, MetaDataQueries = AmountAtLeast(10).MetaDataQueries, Sort = "-MetaFieldName;DROP" });
        Assert.Equal(["Amount", "Title"], rows.Select(x => x.MetaFieldName).Order());
        Assert.Single(await repository.ListAllAsync(app, new MetadataQuery { NodeIds = [b], PageSize = 1, CurrentPage = 1 }));

        Assert.Equal(["Summary"], (await repository.DeleteMetadataByNodeAsync(app, [a], true)).Select(x => x.MetaFieldName));
        Assert.Equal(3, (await repository.DeleteMetadataByNodeAsync(app, [a, b])).Count());
        Assert.Empty(await repository.ListAllAsync(app, new MetadataQuery()));
        Assert.Empty(await repository.DeleteMetadataByNodeAsync(app, []));
    }

    [Fact]
    public async Task MetadataBatchSaveUpdatesByIdAndTheTransactionOverloadsFollowTheCaller()
    {
        var repository = _fixture.Get<IMetadataRepository>();
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        var amount = Number("Amount", 1);
        amount.NodeId = node;

        await repository.SaveAsync(app, [amount]);
        amount.DoubleValue = 2;
        await repository.SaveAsync(app, [amount, new MetadataEntity { NodeId = node, MetaFieldName = "Other" }]);
        Assert.Equal(2, (await repository.FindMetadataByFieldNameAsync(app, node, "Amount")).DoubleValue);
        Assert.Equal(2, (await repository.ListByParentAsync(app, node)).Count());

        using var connection = new SqlServerStandIn.SqlServerConnection(_fixture.ConnectionString);
        connection.Open();
        using (var rolledBack = connection.BeginTransaction())
        {
            Assert.Equal(2, (await repository.DeleteMetadataByNodeAsync(app, [node], null, connection, rolledBack)).Count());
            await repository.SaveAsync(app, [new MetadataEntity { NodeId = node, MetaFieldName = "Lost" }], connection, rolledBack);
            rolledBack.Rollback();
        }

        Assert.Equal(["Amount", "Other"], (await repository.ListByParentAsync(app, node)).Select(x => x.MetaFieldName).Order());
        using (var committed = connection.BeginTransaction())
        {
            await repository.SaveAsync(app, [new MetadataEntity { NodeId = node, MetaFieldName = "Kept" }], connection, committed);
            committed.Commit();
        }

        Assert.Equal(3, (await repository.ListByParentAsync(app, node)).Count());
    }

    [Fact]
    public async Task AccessItemsAreReplacedPerNodeAndGiveViewableEditableAndManageableNodes()
    {
        var repository = _fixture.Get<IACLItemRepository>();
        var app = Guid.NewGuid();
        Guid viewed = Guid.NewGuid(), edited = Guid.NewGuid(), managed = Guid.NewGuid(), full = Guid.NewGuid(), other = Guid.NewGuid();

        await repository.SaveAsync(app, [
            Item(viewed, ObjectType.User, "u1", AccessType.View), Item(viewed, ObjectType.User, "u9", AccessType.All),
            Item(edited, ObjectType.Role, "editors", AccessType.ModifyAndInherit),
            Item(managed, ObjectType.User, Guid.NewGuid().ToString(), AccessType.FullControlAndInherit, "alice"),
            Item(full, ObjectType.Role, "r-id", AccessType.All, "admins"),
            Item(other, ObjectType.Role, "u1", AccessType.All)]);
        // Saving a node's items again replaces them: u9 loses its access to viewed.
        await repository.SaveAsync(app, viewed, [Item(Guid.Empty, ObjectType.User, "u1", AccessType.View)]);

        Assert.Equal(["u1"], (await repository.ListByNodeAsync(app, viewed)).Select(x => x.ObjectId));
        Assert.Equal([other], await repository.ListNodeIdsAsync(app, new AclQueryModel { ObjectIds = ["u1"], ObjectType = ObjectType.Role }));
        Assert.Equal(2, (await repository.ListAllAsync(app, new AclQueryModel { AccessTypes = [AccessType.All] })).Count());
        Assert.Empty(await repository.ListAllAsync(Guid.NewGuid(), new AclQueryModel()));

        string[] users = ["u1", "alice"], roles = ["editors", "admins"];
        Assert.Equal(new[] { viewed, edited, managed, full }.Order(), (await repository.ListViewableNodeIdsAsync(app, users, roles)).Order());
        Assert.Equal(new[] { edited, managed, full }.Order(), (await repository.ListEditableNodeIdsAsync(app, users, roles)).Order());
        Assert.Equal(new[] { managed, full }.Order(), (await repository.ListManageNodeIdsAsync(app, users, roles)).Order());
        Assert.Empty(await repository.ListViewableNodeIdsAsync(app, [], null));

        var parameters = new Dictionary<string, object>();
        var condition = repository.BuildListViewableNodesQueryString(app, ["x' OR 1=1 --"], [], parameters);
        Assert.DoesNotContain("1=1", condition);
        Assert.Contains("x' OR 1=1 --", parameters.Values);
        Assert.Empty(await repository.ListViewableNodeIdsAsync(app, ["x' OR 1=1 --"], [], parameters));
        Assert.Throws<ArgumentNullException>(() => repository.BuildListViewableNodesQueryString(app, users, roles, null));

        var stored = (await repository.ListByNodeAsync(app, edited)).Single();
        stored.AccessType = AccessType.View;
        await repository.CreateOrUpdateAsync(app, [stored, Item(edited, ObjectType.User, "bob", AccessType.View)]);
        Assert.Equal([AccessType.View, AccessType.View], (await repository.ListByNodeAsync(app, edited)).Select(x => x.AccessType));
        Assert.Equal(2, (await repository.ListByNodeAsync(app, full)).Count() + (await repository.ListByNodeAsync(app, managed)).Count());

        await repository.DeleteByNodesAsync(app, [viewed, edited]);
        Assert.Equal(new[] { managed, full, other }.Order(), (await repository.ListNodeIdsAsync(app, new AclQueryModel())).Order());
    }

    [Fact]
    public async Task FilesAreNodesOfTypeFileCreatedFoundListedPatchedRelatedAndSoftDeleted()
    {
        var repository = _fixture.Get<IFileRepository>();
        var app = Guid.NewGuid();
        Guid owner = Guid.NewGuid(), reader = Guid.NewGuid(), folderId = Guid.NewGuid();
        var context = _fixture.Get<FileMngDataContext>();
        context.NodeEntities.Add(new NodeEntity { Id = folderId, ApplicationId = app, Name = "Docs", Code = "docs", CompletePath = folderId.ToString(), CompleteName = "Docs", NodeTypeObj = NodeTypeEnum.Folder });
        context.NodeEntities.Add(new NodeEntity { Id = Guid.NewGuid(), ApplicationId = app, Name = "Sub", ParentId = folderId, NodeTypeObj = NodeTypeEnum.Folder });
        await context.SaveChangesAsync();
        var label = new LabelsObj { ObjectCode = "red", ObjectName = "Red" };

        var created = await repository.CreateAsync(app, new FileEntity
        {
            Name = "a.pdf", ParentId = folderId, LabelsObjs = [label], FileUrl = "ignored",
            FileMetadataObject = new FileMetadata { FileName = "a.pdf", AbsoluteUri = "https://cdn.example/a.pdf" },
            ACLObject = new ACLObject { ACLItems = [new ACLItem(reader.ToString(), null, ObjectType.User, AccessType.View)] },
        }, owner);
        var second = await repository.CreateAsync(app, new FileEntity { Name = "b.txt", ParentId = folderId, LabelsObjs = [label] }, owner);
        await repository.CreateAsync(app, new FileEntity { Name = "root.txt" }, reader);

        Assert.Equal((NodeTypeEnum.File, owner, owner), (created.NodeTypeObj.Value, created.OwnerId.Value, created.CreatedByUserId.Value));
        Assert.Equal($"{folderId}/{created.Id}", created.CompletePath);
        var found = await repository.FindAsync(app, created.Id);
        Assert.Equal(("a.pdf", "https://cdn.example/a.pdf", "Docs/a.pdf"), (found.Name, found.FileUrl, found.CompleteName));
        Assert.Equal(second.Id, (await repository.FindByNameAsync(app, folderId, "b.txt")).Id);
        Assert.Null(await repository.FindAsync(app, folderId));
        Assert.Null(await repository.FindAsync(Guid.NewGuid(), created.Id));

        var page = await repository.GetAllAsync(app, new FileQueryModel { ParentId = folderId, PageSize = 1 });
        Assert.Equal((2, 1), (page.TotalRecords, page.Content.Count()));
        Assert.Equal(["a.pdf", "b.txt"], (await repository.ListByParentAsync(app, folderId)).Select(x => x.Name));
        Assert.Equal(["root.txt"], (await repository.ListByParentAsync(app, null)).Select(x => x.Name));
        Assert.Equal(2, (await repository.ListByOwnerAsync(app, owner)).Count());
        Assert.Equal([label], await repository.ListLabelsByUserAsync(app, owner));
        Assert.Equal(["b.txt"], (await repository.ListByIdsAsync(app, [second.Id, created.Id], new FileQueryModel { FullTextSearch = "b." })).Select(x => x.Name));
        Assert.Contains(created.Id, (await repository.GetAllAsync(new FileQueryModel { PageSize = 1000 })).Content.Select(x => x.Id));

        // The reader sees its own file and the one shared with it; a super user sees all three.
        var readerUser = new RequestUser { UserId = reader, UserName = "reader" };
        Assert.Equal(["a.pdf"], (await repository.ListBySharedAsync(app, readerUser)).Select(x => x.Name));
        Assert.Equal(["a.pdf", "root.txt"], (await repository.ListAllAsync(app, new FileQueryModel { Sort = "+Name" }, readerUser)).Select(x => x.Name));
        Assert.Equal(3, (await repository.ListAllAsync(app, null, new RequestUser { IsSuperUser = true })).Count());
        Assert.Equal(["a.pdf"], (await repository.ListByLabelsdAsync(app, ["Red"], readerUser)).Select(x => x.Name));
        Assert.Empty(await repository.ListByLabelsdAsync(app, ["blue"], readerUser));

        var patched = await repository.PatchUpdateAsync(app, created.Id, new FileEntity { Description = "signed", ACLObject = new ACLObject() }, reader);
        Assert.Equal(("a.pdf", "signed", folderId, reader), (patched.Name, patched.Description, patched.ParentId.Value, patched.LastModifiedByUserId.Value));
        Assert.Empty(await repository.ListBySharedAsync(app, readerUser));
        var updated = await repository.UpdateAsync(app, new FileEntity { Id = second.Id, Name = "c.txt" }, owner);
        Assert.Equal(("c.txt", null, owner), (updated.Name, updated.ParentId, updated.OwnerId.Value));

        var projectId = Guid.NewGuid();
        var related = (await repository.AddRelationsAsync(app, [new FileObjectsRelation { FileId = created.Id, ObjectId = projectId, ObjectType = "project-map" }], owner)).Single();
        Assert.Equal((projectId, "project-map", projectId), (related.ObjectId.Value, related.ObjectType, related.RelatedProjectId.Value));

        Assert.True((await repository.DeleteAsync(app, created.Id)).IsDeleted);
        Assert.True((await repository.DeleteAsync(app, created.Id)).IsDeleted);
        Assert.Null(await repository.FindAsync(app, created.Id));
        Assert.Equal([second.Id], await repository.DeleteManyAsync(app, [second.Id, created.Id, Guid.NewGuid()]));
        Assert.Equal(0, (await repository.GetAllAsync(app, new FileQueryModel { ParentId = folderId })).TotalRecords);
    }

    [Fact]
    public async Task FileWritesOnMissingFilesAreRefused()
    {
        var repository = _fixture.Get<IFileRepository>();
        var app = Guid.NewGuid();
        var missing = Guid.NewGuid();

        Assert.Equal("FileNotFound", (await Assert.ThrowsAsync<NotFoundException>(() => repository.DeleteAsync(app, missing))).Message);
        await Assert.ThrowsAsync<NotFoundException>(() => repository.PatchUpdateAsync(app, missing, new FileEntity(), missing));
        await Assert.ThrowsAsync<NotFoundException>(() => repository.UpdateAsync(app, new FileEntity { Id = missing }, missing));
        await Assert.ThrowsAsync<NotFoundException>(() => repository.AddRelationsAsync(app, [new FileObjectsRelation { FileId = missing }], missing));
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.CreateAsync(app, null, missing));
        await Assert.ThrowsAsync<ArgumentNullException>(() => repository.ListAllAsync(app, new FileQueryModel(), null));
    }
}
