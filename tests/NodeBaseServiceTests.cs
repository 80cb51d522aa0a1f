/*
 * Integration tests for the node base service, which returns response models carrying the caller's
 * permission flags. Each test first builds a fresh folder tree through Tree(), under a new
 * application id. Tests then run saves, paged and filtered lists, finds, patches and deletes
 * against that tree as different users, and check both the data and the AllowTo flags. Where a
 * user acts depends only on the ACL entries set in Tree() and on who saved each node.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;

namespace Tests;

/// <summary>
/// Joining the collection named after ServicesFixture makes every class in it share one fixture
/// instance, and xUnit runs those classes one after another rather than in parallel.
/// </summary>
[Collection(nameof(ServicesFixture))]
public class NodeBaseServiceTests
{
    private readonly ServicesFixture _fixture;

    public NodeBaseServiceTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Resolved from the fixture each time it is read, so no service instance is kept by the test
    /// class.
    /// </summary>
    private INodeBaseService Service => _fixture.Get<INodeBaseService>();

    /// <summary>
    /// Sorting the names lets assertions ignore whatever order the service returns.
    /// </summary>
    private static string[] Names(IEnumerable<NodeFullResponseModel> nodes) => nodes.Select(x => x.Name).Order().ToArray();

    /// <summary>Shared (alice's; bob may view, the auditor role too) / Docs / Drafts, and Private (alice's alone).</summary>
    private async Task<(Guid App, RequestUser Alice, RequestUser Bob, Guid Shared, Guid Docs, Guid Drafts, Guid Private)> Tree()
    {
        // A new application id keeps this tree apart from the nodes of every other test in the
        // shared fixture.
        var app = Guid.NewGuid();
        RequestUser alice = Nodes.User("alice"), bob = Nodes.User("bob");
        // Shared carries two entries of its own: bob by user id with View, and the "auditor" role
        // with View. Docs and Drafts get no entries of their own, so what bob can do there comes
        // from Shared.
        var shared = Nodes.Folder("Shared", null, Nodes.Entry(bob, AccessType.View), new ACLItem("auditor", "auditor", ObjectType.Role, AccessType.View));
        // The label's name "Urgent" and code "urgent" differ only in case, and the label lookups
        // below use both spellings.
        shared.LabelsObjs = [new LabelsObj { ObjectId = "1", ObjectCode = "urgent", ObjectName = "Urgent" }];
        // Every node in the tree is saved as alice, so she is their owner and holds full rights
        // over them.
        var sharedId = (await Service.SaveAsync(app, shared, alice)).Id;
        var docs = (await Service.SaveAsync(app, Nodes.Folder("Docs", sharedId), alice)).Id;
        var drafts = (await Service.SaveAsync(app, Nodes.Folder("Drafts", docs), alice)).Id;
        // With no entries, Nodes.Folder leaves ACLObject null, so Private gives rights to nobody
        // but its owner.
        var own = Nodes.Folder("Private");
        own.LabelsObjs = [new LabelsObj { ObjectId = "2", ObjectCode = "archived", ObjectName = "Archived" }];
        var privateId = (await Service.SaveAsync(app, own, alice)).Id;
        return (app, alice, bob, sharedId, docs, drafts, privateId);
    }

    [Fact]
    public async Task SavedNodeComesBackWithAncestorsAndPagesCarryTheActorsPermissions()
    {
        var (app, alice, bob, shared, docs, drafts, _) = await Tree();

        // Bob can only view Drafts, through Shared, yet he may still save a child under it. The
        // returned ancestors run from the root down to the saved node itself.
        var saved = await Service.SaveAsync(app, Nodes.Folder("Minutes", drafts), bob);
        Assert.Equal(["Shared", "Docs", "Drafts", "Minutes"], saved.Ancestors.Select(x => x.Name));
        Assert.Equal("Shared/Docs/Drafts/Minutes", saved.CompleteName);

        // With GetRecursive every node below Shared is counted, but not Shared itself: Docs,
        // Drafts and Minutes make 3 records.
        var page = await Service.GetAllAsync(app, new NodeQueryModel { ParentId = shared, GetRecursive = true, GetAncestor = true, CheckChildren = true, Sort = "Name" }, bob);
        Assert.Equal(3, page.TotalRecords);
        var byName = page.Content.ToDictionary(x => x.Name);
        // Bob gets view but not modify or delete on Docs. HasChildren is true because Drafts sits
        // below it.
        Assert.Equal((true, false, false, true), (byName["Docs"].AllowToView, byName["Docs"].AllowToModify, byName["Docs"].AllowToDelete, byName["Docs"].HasChildren));
        // Bob saved Minutes himself, so he may modify it. It has no children.
        Assert.Equal((true, false), (byName["Minutes"].AllowToModify, byName["Minutes"].HasChildren));
        Assert.Equal(["Shared", "Docs", "Drafts"], byName["Drafts"].Ancestors.Select(x => x.Name));
        Assert.Equal(docs, byName["Drafts"].ParentId);

        // With no ParentId only the roots are listed, Private and Shared. A page size of 1 gives 2
        // pages, and the first page by name holds Private.
        var first = await Service.GetAllAsync(app, new NodeQueryModel { PageSize = 1, Sort = "Name" }, alice);
        Assert.Equal((2, 2, "Private"), (first.TotalRecords, first.TotalPages, first.Content.Single().Name));
        Assert.True(first.Content.Single().AllowToDelete);
    }

    [Fact]
    public async Task NodesAreListedByOwnersSharingParentAndLabelsAndLabelsSortedByName()
    {
        var (app, alice, bob, shared, _, _, _) = await Tree();
        // Carol reaches Shared only through the "auditor" role, never by user id.
        var carol = Nodes.User("carol", "auditor");

        // Owner lists cover every level of the tree, not just the roots. A null query applies no
        // filter.
        Assert.Equal(["Docs", "Drafts", "Private", "Shared"], Names(await Service.ListNodesByOwnersAsync(app, null, alice)));
        Assert.Equal(["Docs", "Drafts", "Private", "Shared"], Names(await Service.ListNodesByOwnersAsync(app, new NodeQueryModel { NodeTypeObj = NodeTypeEnum.Folder }, alice)));
        // Every node in the tree is a folder, so the File filter leaves nothing.
        Assert.Empty(await Service.ListNodesByOwnersAsync(app, new NodeQueryModel { NodeTypeObj = NodeTypeEnum.File }, alice));
        // Only Shared, where bob is named directly, is listed as shared, even though Docs and
        // Drafts lie beneath it.
        Assert.Equal(["Shared"], Names(await Service.LisNodesBySharedAsync(app, null, bob)));
        Assert.Equal(["Shared"], Names(await Service.LisNodesBySharedAsync(app, NodeTypeEnum.Folder, carol)));
        Assert.Empty(await Service.LisNodesBySharedAsync(app, NodeTypeEnum.File, bob));

        // ListByParentAsync returns direct children only, so Drafts is left out and Docs is the
        // single item.
        var children = (await Service.ListByParentAsync(app, shared, null, bob)).Single();
        Assert.Equal(("Docs", true, false), (children.Name, children.AllowToView, children.AllowToModify));
        // Here the label is matched by its ObjectName, while the next call matches by the
        // lowercase ObjectCode.
        Assert.Equal(["Shared"], Names(await Service.ListNodesByLabelsAsync(app, null, ["Urgent"], bob)));
        Assert.Equal(["Private"], Names(await Service.ListNodesByLabelsAsync(app, null, ["archived"], alice)));
        // Alice's labels come back ordered by ObjectName, so "Archived" comes before "Urgent".
        Assert.Equal(["Archived", "Urgent"], (await Service.ListLabelsByUserAsync(app, alice, false)).Select(x => x.ObjectName));
        Assert.Equal(["Urgent"], (await Service.ListLabelsByUserAsync(app, bob, true)).Select(x => x.ObjectName));
    }

    [Fact]
    public async Task FileNodeIsFoundWithItsFilesMetadataAndUrl()
    {
        var (app, alice, bob, _, docs, _, _) = await Tree();
        // The file is created through the file repository, and its Id is then used as a node id.
        // Its metadata holds the name, path and URL that the node findings expose.
        var file = await Nodes.File(_fixture, app, "plan.pdf", docs, alice);

        // The assertions need this call to fill in the ancestors, the file URL and the file
        // metadata.
        var found = await Service.FindAsync(app, file.Id, true, false, true, alice);

        // FileUrl equals the AbsoluteUri that Nodes.File wrote into the metadata.
        Assert.Equal((NodeTypeEnum.File, "ftp://files.example/docs/plan.pdf", "plan.pdf"), (found.NodeTypeObj.Value, found.FileUrl, found.FileMetadataObject.FileName));
        // The file node ends its own ancestor list, under Shared and Docs.
        Assert.Equal(["Shared", "Docs", "plan.pdf"], found.Ancestors.Select(x => x.Name));
        // Bob reaches Docs through the View entry on Shared, so he may see it but not change it.
        Assert.Equal(("Docs", false), ((await Service.FindAsync(app, docs, bob)).Name, (await Service.FindAsync(app, docs, bob)).AllowToModify));
    }

    [Fact]
    public async Task FileNodeOfAnotherFileTakesThatFilesDetailAndIsStillFoundWhenTheFileIsGone()
    {
        var (app, alice, _, _, docs, _, _) = await Tree();
        var file = await Nodes.File(_fixture, app, "plan.pdf", docs, alice);
        // The link node has no metadata of its own. RelatedFileId points it at the file entity
        // created above.
        var link = await Service.SaveAsync(app, new NodeEntity { NodeTypeObj = NodeTypeEnum.File, Name = "plan link", ParentId = docs, RelatedFileId = file.Id }, alice);

        // The link reports the related file's URL as its own.
        Assert.Equal(file.FileUrl, (await Service.FindAsync(app, link.Id, alice)).FileUrl);
        // INodeService also resolves the related file's metadata for the link. It is called here
        // with an empty type string.
        Assert.Equal("plan.pdf", (await _fixture.Get<INodeService>().FindAsync(app, string.Empty, link.Id, false, false, true, alice)).FileMetadataObject.FileName);

        // Only the file row is removed, directly through the repository. The link node must still
        // be found by name and still be deletable.
        await _fixture.Get<IFileRepository>().DeleteAsync(app, file.Id);
        Assert.Equal("plan link", (await Service.FindAsync(app, link.Id, alice)).Name);
        Assert.True((await Service.DeleteAsync(app, link.Id, alice)).IsDeleted);
    }

    [Fact]
    public async Task PatchIsRefusedIntoItselfOrADescendantOrWithoutTheRight()
    {
        var (app, alice, bob, shared, docs, drafts, _) = await Tree();
        // Returns the thrown exception, so its Message can be compared with the INodeService
        // message constants.
        Task<InvalidOperationException> Refused(Guid id, NodeBasePatchUpdateRequestModel patch, RequestUser actor) =>
            Assert.ThrowsAsync<InvalidOperationException>(() => Service.PatchUpdateInfoAsync(app, id, patch, actor));

        // Moving a node under itself is refused.
        Assert.Equal(INodeService.Message_DoesNotAllowToMoveToCurrentNode, (await Refused(docs, new() { ParentId = docs }, alice)).Message);
        // Shared cannot move under Drafts, its grandchild, because that would make a cycle.
        Assert.Equal(INodeService.Message_NodeDoesNotAllowToMoveToChildNode, (await Refused(shared, new() { ParentId = drafts }, alice)).Message);
        // Bob holds only View, so both the move and the modify attempts fail on rights.
        Assert.Equal(INodeService.Message_DoesNotAllowToMove, (await Refused(drafts, new() { ParentId = shared }, bob)).Message);
        Assert.Equal(INodeService.Message_DoesNotAllowToModify, (await Refused(drafts, new() { Description = "mine now" }, bob)).Message);
        var mover = Nodes.User("mover");
        // The mover holds only MoveAndInherit on Loose, which allows a move but not other edits.
        var loose = (await Service.SaveAsync(app, Nodes.Folder("Loose", null, Nodes.Entry(mover, AccessType.MoveAndInherit)), alice)).Id;
        // A patch that mixes a move with a field change is refused with the modify message, so
        // holding the move right alone is not enough for it.
        Assert.Equal(INodeService.Message_DoesNotAllowToModify, (await Refused(loose, new() { ParentId = shared, Description = "mine now" }, mover)).Message);
        // A patch with only a move succeeds. Tuple elements are evaluated left to right, so the
        // second FindAsync already sees the new parent.
        Assert.Equal(("Loose", shared), ((await Service.PatchUpdateInfoAsync(app, loose, new() { ParentId = shared }, mover)).Name, (await Service.FindAsync(app, loose, alice)).ParentId));
        // None of the refused patches changed Drafts' name or parent.
        Assert.Equal(("Drafts", docs), ((await Service.FindAsync(app, drafts, alice)).Name, (await Service.FindAsync(app, drafts, alice)).ParentId));
    }

    [Fact]
    public async Task PatchChangesTheFieldsAndAMoveTakesTheNewParentsAccessItems()
    {
        var (app, alice, bob, _, _, drafts, privateId) = await Tree();
        // Vault brings its own "legal" role entry, so a node moved under it can show that entry.
        var vault = (await Service.SaveAsync(app, Nodes.Folder("Vault", privateId, new ACLItem("legal", "legal", ObjectType.Role, AccessType.View)), alice)).Id;

        // One patch sets name, description and status together. CompleteName is rebuilt from the
        // new name: Shared/Docs/Final.
        var modified = await Service.PatchUpdateInfoAsync(app, drafts, new NodeBasePatchUpdateRequestModel { Name = "Final", Description = "signed copies", StatusObj = NodeStatusEnum.Inactive }, alice);
        Assert.Equal(("Final", "signed copies", NodeStatusEnum.Inactive, "Shared/Docs/Final"), (modified.Name, modified.Description, modified.StatusObj, modified.CompleteName));

        // This patch sets only ParentId, so the description from the earlier patch remains.
        var moved = await Service.PatchUpdateInfoAsync(app, drafts, new NodeBasePatchUpdateRequestModel { ParentId = vault }, alice);
        Assert.Equal((vault, "Private/Vault/Final", "signed copies"), (moved.ParentId, moved.CompleteName, moved.Description));
        // After the move the node holds Vault's "legal" entry and still keeps bob's entry from the
        // Shared branch. The new parent's items are added, not swapped in.
        Assert.Contains(moved.ACLObject.ACLItems, x => x.ObjectId == "legal");
        Assert.Contains(moved.ACLObject.ACLItems, x => x.ObjectId == bob.UserId.ToString());
        Assert.Equal(["Private", "Vault", "Final"], (await Service.FindAsync(app, drafts, true, false, false, alice)).Ancestors.Select(x => x.Name));
    }

    [Fact]
    public async Task DeleteNeedsTheRightAndTakesAFileNodesFileAlong()
    {
        var (app, alice, bob, _, docs, drafts, privateId) = await Tree();
        // The file gives Drafts a child, so deleting Drafts is blocked later on.
        var file = await Nodes.File(_fixture, app, "scan.png", drafts, alice);

        // The rights check fails for bob first. Alice passes it and is then stopped because the
        // node still has a child.
        Assert.Equal(INodeService.Message_DoesNotAllowToDelete, (await Assert.ThrowsAsync<InvalidOperationException>(() => Service.DeleteAsync(app, drafts, bob))).Message);
        Assert.Equal(INodeService.Message_NodeContainsChildren, (await Assert.ThrowsAsync<InvalidOperationException>(() => Service.DeleteAsync(app, drafts, alice))).Message);

        // Deleting a file node also removes its row from the file repository.
        var deletedFile = await Service.DeleteAsync(app, file.Id, alice);
        Assert.Equal(("scan.png", true), (deletedFile.Name, deletedFile.IsDeleted));
        Assert.Null(await _fixture.Get<IFileRepository>().FindAsync(app, file.Id));

        // Order matters here: Drafts, now empty, is deleted first and leaves Docs without
        // children. The results come back in the order given.
        var deleted = await Service.DeleteManyAsync(app, [drafts, docs], alice);
        Assert.Equal(["Drafts", "Docs"], deleted.Select(x => x.Name));
        Assert.Null(await _fixture.Get<INodeService>().FindAsync(app, docs));
        // Private, a sibling root, is left untouched.
        Assert.Equal("Private", (await Service.FindAsync(app, privateId, alice)).Name);
    }
}
