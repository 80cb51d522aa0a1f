/*
 * Shared node builders and integration tests for the node service: paths and codes, access-list
 * inheritance, finds and codes per type, folder lists by user and relation, content versions,
 * deletes, related objects, and typed and per-user root nodes. Some changes to a folder reach its
 * descendants only through background jobs. Tests check those with Nodes.Eventually and never read
 * the result straight after the call. Most tests build their tree with TeamTree or inline saves
 * under a fresh application id.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Utils;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;

namespace Tests;

/// <summary>Nodes as the callers of the library make them: folders with their type set, access items, users.</summary>
internal static class Nodes
{
    /// <summary>
    /// The roles list is what role-based ACL entries and related-role filters are matched against.
    /// </summary>
    public static RequestUser User(string name, params string[] roles) => new() { UserId = Guid.NewGuid(), UserName = name, ListRoles = roles.ToList() };

    /// <summary>
    /// User entries are keyed by the user id as a string, which is also how tests later look them
    /// up.
    /// </summary>
    public static ACLItem Entry(RequestUser user, AccessType access) => new(user.UserId.ToString(), user.UserName, ObjectType.User, access);

    /// <summary>
    /// A folder with no entries gets a null ACLObject rather than an empty one. The find test below
    /// shows the two behave differently.
    /// </summary>
    public static NodeEntity Folder(string name, Guid? parentId = null, params ACLItem[] acl) => new()
    {
        NodeTypeObj = NodeTypeEnum.Folder, Name = name, ParentId = parentId,
        ACLObject = acl.Length == 0 ? null : new ACLObject { ACLItems = acl.ToList() },
    };

    /// <summary>
    /// Files are made through the file repository, not the node service. FilePath and AbsoluteUri
    /// both come from the name, and labels stay null when none are given.
    /// </summary>
    public static Task<FileEntity> File(ServicesFixture fixture, Guid app, string name, Guid parentId, RequestUser owner, params LabelsObj[] labels) =>
        fixture.Get<IFileRepository>().CreateAsync(app, new FileEntity
        {
            Name = name, ParentId = parentId, LabelsObjs = labels.Length == 0 ? null : labels.ToList(),
            FileMetadataObject = new FileMetadata { FileName = name, FilePath = $"docs/{name}", AbsoluteUri = $"ftp://files.example/docs/{name}" },
        }, owner.UserId);

    /// <summary>Polls the check (background jobs) for up to 10 s and tells whether it came true.</summary>
    public static async Task<bool> Eventually(Func<Task<bool>> check)
    {
        // 50 tries with a 200 ms pause after each failed one give about 10 s. The first check runs
        // at once.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            if (await check())
            {
                return true;
            }

            await Task.Delay(200);
        }

        return false;
    }
}

[Collection(nameof(ServicesFixture))]
public class NodeServiceTests
{
    private readonly ServicesFixture _fixture;

    public NodeServiceTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    private INodeService Service => _fixture.Get<INodeService>();

    private static string[] Names(IEnumerable<NodeEntity> nodes) => nodes.Select(x => x.Name).Order().ToArray();

    /// <summary>
    /// Team (alice; bob may modify, dave manages, the auditor role relates) / Plans (label "urgent") / Q3,
    /// and Home (bob's own).
    /// </summary>
    private async Task<(Guid App, RequestUser Alice, RequestUser Bob, RequestUser Dave, Guid Team, Guid Plans, Guid Q3, Guid Home)> TeamTree()
    {
        var app = Guid.NewGuid();
        RequestUser alice = Nodes.User("alice"), bob = Nodes.User("bob"), dave = Nodes.User("dave");
        // Bob gets ModifyAndInherit and dave FullControlAndInherit on Team. Plans and Q3 get no
        // entries of their own.
        var team = Nodes.Folder("Team", null, Nodes.Entry(bob, AccessType.ModifyAndInherit), Nodes.Entry(dave, AccessType.FullControlAndInherit));
        // The related role is set only on Team, yet the related-role lists below return Plans and
        // Q3.
        team.RelatedRoleCodeObjects = ["auditor"];
        var teamId = (await Service.SaveAsync(app, team, false, false, alice)).Id;
        var plans = Nodes.Folder("Plans", teamId);
        plans.LabelsObjs = [new LabelsObj { ObjectId = "1", ObjectCode = "urgent", ObjectName = "Urgent" }];
        var plansId = (await Service.SaveAsync(app, plans, false, false, alice)).Id;
        var q3 = (await Service.SaveAsync(app, Nodes.Folder("Q3", plansId), false, false, alice)).Id;
        // Home is saved by bob, so he owns it and alice has no rights there.
        var home = (await Service.SaveAsync(app, Nodes.Folder("Home"), false, false, bob)).Id;
        return (app, alice, bob, dave, teamId, plansId, q3, home);
    }

    [Fact]
    public async Task FolderUnderAParentGetsItsPathsAndInheritsTheAccessListAndTheParentOwner()
    {
        var app = Guid.NewGuid();
        RequestUser alice = Nodes.User("alice"), bob = Nodes.User("bob");
        // The parent names bob with View, and alice owns it.
        var projects = await Service.SaveAsync(app, Nodes.Folder("Projects", null, Nodes.Entry(bob, AccessType.View)), false, false, alice);

        // Bob creates the child himself, even though he holds only View on the parent.
        var report = await Service.SaveAsync(app, Nodes.Folder("Báo cáo Q1", projects.Id), true, false, bob);

        // CompletePath joins ids, CompleteName joins names, and CompleteCode joins codes. "Báo cáo
        // Q1" becomes the code "bao-cao-q1": lowercase, diacritics stripped, spaces turned into
        // hyphens.
        Assert.Equal(($"{projects.Id}/{report.Id}", "Projects/Báo cáo Q1", "projects/bao-cao-q1"), (report.CompletePath, report.CompleteName, report.CompleteCode));
        Assert.Equal((bob.UserId, "bao-cao-q1"), (report.OwnerId, report.Code));
        Assert.Contains(report.ACLObject.ACLItems, x => x.ObjectId == bob.UserId.ToString() && x.AccessType == AccessType.View);
        // Besides copying bob's View entry from the parent, the child gets an All entry for alice,
        // the parent's owner.
        Assert.Contains(report.ACLObject.ACLItems, x => x.ObjectId == alice.UserId.ToString() && x.AccessType == AccessType.All);
        Assert.Equal(["Projects", "Báo cáo Q1"], report.Ancestors.Select(x => x.Name));
        // As the child's creator and owner, bob may both modify and delete it.
        Assert.True(report.AllowToModify && report.AllowToDelete);

        // A batch saves each node in turn, so the second finds the first as its parent.
        var batch = Nodes.Folder("Batch");
        // The Id is set before saving so that "Inside" can name Batch as its parent within the
        // same batch.
        batch.Id = Guid.NewGuid();
        var saved = (await Service.SaveAsync(app, [batch, Nodes.Folder("Inside", batch.Id)], false, alice)).ToList();
        Assert.Equal(["Batch", "Batch/Inside"], saved.Select(x => x.CompleteName));

        // A child may reuse its parent's name. The generated code "projects" then appears twice in
        // the path.
        var namesake = await Service.SaveAsync(app, Nodes.Folder("Projects", projects.Id), false, false, alice);
        Assert.Equal(("Projects/Projects", "projects/projects"), (namesake.CompleteName, namesake.CompleteCode));
    }

    [Fact]
    public async Task SavingWithANewWorkContentVersionKeepsTheOldAndTheNewContent()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var node = Nodes.Folder("Contract");
        node.Content = "first draft";
        var saved = await Service.SaveAsync(app, node, false, false, alice);

        var change = Nodes.Folder("Contract");
        (change.Id, change.CreatedByUserId) = (saved.Id, saved.CreatedByUserId);
        change.Content = "signed";
        var bob = Nodes.User("bob");
        // Saved with the fourth argument set to true, and by bob.
        var updated = await Service.SaveAsync(app, change, false, true, bob);

        Assert.Equal(("signed", bob.UserId), (updated.Content, updated.LastModifiedByUserId));
        var versions = await _fixture.Get<IWorkContentService>().ListByNodeAsync(app, saved.Id, new WorkContentQueryModel());
        // Both the old and the new content are kept as work content versions. Order() is used
        // because their order is not asserted.
        Assert.Equal(["first draft", "signed"], versions.Select(x => x.Content).Order());
        // Both versions, the older one included, record bob as their last modifier.
        Assert.All(versions, x => Assert.Equal(bob.UserId, x.LastModifiedByUserId));
    }

    [Fact]
    public async Task NodeIsFoundByIdWithAncestorsDescendantsAndPermissionsByCodeAndByType()
    {
        var (app, alice, bob, _, team, plans, q3, _) = await TeamTree();
        // Hidden gets an empty ACLObject rather than null, so it carries no copy of bob's entry
        // from Team.
        var hidden = await Service.SaveAsync(app, new NodeEntity { NodeTypeObj = NodeTypeEnum.Folder, Name = "Hidden", ParentId = team, ACLObject = new ACLObject() }, false, false, alice);

        // Ancestors include Team itself. Bob's descendants leave out Hidden, while alice, its
        // owner, sees all 3.
        var seenByBob = await Service.FindAsync(app, string.Empty, team, true, true, false, bob);
        Assert.Equal(["Team"], seenByBob.Ancestors.Select(x => x.Name));
        Assert.Equal(["Plans", "Q3"], seenByBob.Descendants.Select(x => x.Name).Order());
        Assert.True(seenByBob.AllowToView && seenByBob.AllowToModify);
        // ModifyAndInherit grants view and modify, but not delete or move.
        Assert.False(seenByBob.AllowToDelete || seenByBob.AllowToMove);
        Assert.Equal(3, (await Service.FindAsync(app, string.Empty, team, false, true, false, alice)).Descendants.Count);
        // An unknown id throws rather than returning null.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Service.FindAsync(app, string.Empty, Guid.NewGuid(), true, true, false, bob));
        var crowded = (await Service.SaveAsync(app, Nodes.Folder("Crowded"), false, false, alice)).Id;
        await Service.SaveAsync(app, Enumerable.Range(0, 21).Select(i => Nodes.Folder($"F{i}", crowded)), false, alice);
        // All 21 children are returned, so descendants are not cut to a 20-item page.
        Assert.Equal(21, (await Service.FindAsync(app, string.Empty, crowded, false, true, false, alice)).Descendants.Count);

        var withAncestors = await Service.FindAsync(app, q3, true);
        Assert.Equal(["Team", "Plans", "Q3"], withAncestors.Ancestors.Select(x => x.Name));
        // This overload takes only a node id, with no application id.
        Assert.Equal("Hidden", (await Service.FindAsync(hidden.Id)).Name);
        // A known node id under the wrong application gives null.
        Assert.Null(await Service.FindAsync(Guid.NewGuid(), plans, false));

        var typed = await Service.SaveAsync(app, new NodeEntity { NodeTypeObj = NodeTypeEnum.Folder, Name = "Lease", Type = "contract-map" }, false, false, alice);
        Assert.Equal("Lease", (await Service.FindAsync(app, "contract-map", typed.Id, alice)).Name);
        // A typed find needs the node's Type to match.
        Assert.Null(await Service.FindAsync(app, "invoice-map", typed.Id, alice));
        Assert.Equal(plans, (await Service.FindByCodeAsync(app, "plans")).Id);
        // Without a type the code "plans" is found. "lease" is found only under "contract-map".
        Assert.Equal(typed.Id, (await Service.FindByCodeAsync(app, "contract-map", "lease")).Id);
        Assert.Null(await Service.FindByCodeAsync(app, "invoice-map", "lease"));

        Assert.False(await Service.IsCodeAvailableAsync(app, "contract-map", "lease", null));
        // A code counts as free when the node holding it is the one passed in.
        Assert.True(await Service.IsCodeAvailableAsync(app, "contract-map", "lease", typed.Id));
        Assert.True(await Service.IsCodeAvailableAsync(app, "contract-map", "lease-2", null));
        var missing = Guid.NewGuid();
        var exist = await Service.IsNodeIdsExistAsync(app, [team, missing]);
        // Existence results come back in the order of the ids given.
        Assert.Equal([(team, true), (missing, false)], exist.Select(x => (x.Id, x.IsExist)));
    }

    [Fact]
    public async Task CreateByCodeMakesTheWholePathOnceAndReturnsTheSameNodeAfterwards()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        // CompleteCode and CompleteName describe the whole path: a under nothing, b under a, c
        // under b.
        var model = new NodeCreateIfNotExistRequestModel { Code = "c", Name = "Gamma", CompleteCode = "a/b/c", CompleteName = "Alpha/Beta/Gamma", Description = "made on demand" };

        var created = await Service.CreateNodeByCodeIfNotExist(app, model, alice);
        // The second call finds the existing node and creates nothing.
        var again = await Service.CreateNodeByCodeIfNotExist(app, model, alice);

        var a = await Service.FindByCodeAsync(app, "a");
        var b = await Service.FindByCodeAsync(app, "b");
        Assert.Equal(("Alpha", null, "Beta", a.Id), (a.Name, a.ParentId, b.Name, b.ParentId));
        Assert.Equal(("Gamma", "made on demand", b.Id, alice.UserId), (created.Name, created.Description, created.ParentId, created.OwnerId));
        Assert.Equal(("a/b/c", "Alpha/Beta/Gamma"), (created.CompleteCode, created.CompleteName));
        // GetAncestors ends with the node itself, so the codes run a, b, c.
        Assert.Equal(["a", "b", "c"], (await Service.GetAncestors(app, created.Id)).Select(x => x.Code));
        Assert.Equal(created.Id, again.Id);
        // Only three nodes exist in total, so the second call added no a or b.
        Assert.Equal(3, await Service.GetCountAsync(app, new NodeQueryModel { GetRecursive = true }));
        var alone = new NodeCreateIfNotExistRequestModel { Code = "z", Name = "Zed", CompleteCode = "z", CompleteName = "Zed" };
        // A one-segment path makes a root node.
        Assert.Null((await Service.CreateNodeByCodeIfNotExist(app, alone, alice)).ParentId);
    }

    [Fact]
    public async Task NodesSavedWithoutATypeAreListedAsFoldersOfTheDefaultType()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        // These nodes have neither a node type nor a Type.
        var docs = (await Service.SaveAsync(app, new NodeEntity { Name = "Docs" }, false, false, alice)).Id;
        await Service.SaveAsync(app, new NodeEntity { Name = "Bills", ParentId = docs }, false, false, alice);
        await Service.SaveAsync(app, new NodeEntity { Name = "Deeds", ParentId = docs }, false, false, alice);

        Assert.Equal(["Bills", "Deeds"], (await Service.FindAsync(app, string.Empty, docs, true, true, false, alice)).Descendants.Select(x => x.Name).Order());
        // The Folder filter still returns them, so untyped nodes count as folders.
        Assert.Equal(["Bills", "Deeds"], Names(await Service.ListByParentAsync(app, docs, NodeTypeEnum.Folder)));
        Assert.Equal(2, await Service.GetCountAsync(app, new NodeQueryModel { ParentId = docs }));
        Assert.Equal(["Bills", "Deeds", "Docs"], Names(await Service.ListFoldersByUserAsync(app, "folder-map", alice)));
        Assert.False(await Service.IsCodeAvailableAsync(app, "folder-map", "docs", null));
    }

    [Fact]
    public async Task NodesAreListedByParentIdsAllPagesCountAncestorsAndDescendants()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var root = (await Service.SaveAsync(app, Nodes.Folder("Root"), false, false, alice)).Id;
        var a = (await Service.SaveAsync(app, Nodes.Folder("A", root), false, false, alice)).Id;
        var b = (await Service.SaveAsync(app, Nodes.Folder("B", root), false, false, alice)).Id;
        var a1 = (await Service.SaveAsync(app, Nodes.Folder("A1", a), false, false, alice)).Id;
        // The file sits under Root next to A and B.
        await Nodes.File(_fixture, app, "notes.txt", root, alice);

        // A null type filter includes the file. The Folder filter leaves it out.
        Assert.Equal(["A", "B", "notes.txt"], Names(await Service.ListByParentAsync(app, root, null)));
        Assert.Equal(["A", "B"], Names(await Service.ListByParentAsync(app, root, NodeTypeEnum.Folder)));
        // An unknown id is skipped rather than failing the list.
        Assert.Equal(["A", "B"], Names(await Service.ListByIdsAsync(app, [a, b, Guid.NewGuid()])));
        // A default query lists only the roots.
        Assert.Equal(["Root"], Names(await Service.ListAllAsync(app, new NodeQueryModel())));
        // With GetRecursive every folder is listed, but notes.txt is not.
        Assert.Equal(["A", "A1", "B", "Root"], Names(await Service.ListAllAsync(app, new NodeQueryModel { GetRecursive = true }, true)));

        // Sorted by name the four folders are A, A1, B, Root. A page size of 3 gives 2 pages, and
        // page 2 holds Root.
        var page = await Service.GetAllAsync(app, new NodeQueryModel { GetRecursive = true, PageSize = 3, CurrentPage = 2, Sort = "Name" });
        Assert.Equal((4, 2), (page.TotalRecords, page.TotalPages));
        Assert.Equal(["Root"], page.Content.Select(x => x.Name));
        // The recursive count under Root is A, B and A1, without the file.
        Assert.Equal(3, await Service.GetCountAsync(app, new NodeQueryModel { ParentId = root, GetRecursive = true }));
        // Without GetRecursive only the direct folder children, A and B, are returned.
        var ids = await Service.ListIdObjectsAsync(app, new NodeQueryModel { ParentId = root });
        Assert.Equal(new[] { a, b }.Order(), ids.Select(x => x.Id).Order());

        Assert.Equal(["Root", "A", "A1"], (await Service.GetAncestors(app, a1)).Select(x => x.Name));
        // GetDescendants leaves out Root itself but includes the file.
        Assert.Equal(["A", "A1", "B", "notes.txt"], Names(await Service.GetDescendants(app, root)));
    }

    [Fact]
    public async Task FoldersAreListedByUserOwnerManagerSharingAndEditing()
    {
        var (app, alice, bob, dave, _, plans, _, _) = await TeamTree();

        Assert.Equal(["Plans", "Q3", "Team"], Names(await Service.ListFoldersByUserAsync(app, alice)));
        Assert.Equal(["Home", "Plans", "Q3", "Team"], Names(await Service.ListFoldersByUserAsync(app, bob)));
        // Passing ids narrows the user's folders to those ids.
        Assert.Equal(["Plans"], Names(await Service.ListFoldersByUserAsync(app, bob, [plans])));
        Assert.Empty(await Service.ListFoldersByUserAsync(app, "contract-map", bob));
        // Team, where the grant sits, is missing from these three descendant lists; only Plans and
        // Q3 below it appear.
        Assert.Equal(["Plans", "Q3"], Names(await Service.ListFoldersByOwnerDescendantsAsync(app, alice)));
        Assert.Equal(["Plans", "Q3"], Names(await Service.ListFoldersByManagerDescendantsAsync(app, dave)));
        Assert.Equal(["Plans", "Q3"], Names(await Service.ListFoldersBySharedDescendantsAsync(app, bob)));
        // The editable list includes bob's own Home and Team, where his modify entry is set.
        Assert.Equal(["Home", "Plans", "Q3", "Team"], Names(await Service.ListEditableFoldersByMeDescendantsAsync(app, bob)));
        Assert.Empty(await Service.ListEditableFoldersByMeDescendantsAsync(app, "contract-map", bob));
    }

    [Fact]
    public async Task FoldersAreListedByRelatedRolesAndLabelsAndTheUsersLabelsGathered()
    {
        var (app, _, bob, _, _, plans, _, home) = await TeamTree();
        await Nodes.File(_fixture, app, "memo.pdf", home, bob, new LabelsObj { ObjectId = "2", ObjectCode = "draft", ObjectName = "Draft" });

        Assert.Equal(["Plans", "Q3"], Names(await Service.ListFoldersByRelatedRolesDescendantsAsync(app, ["auditor"])));
        Assert.Empty(await Service.ListFoldersByRelatedRolesDescendantsAsync(app, ["nobody"]));
        // The labeled Plans is itself left out; only Q3 below it is listed.
        Assert.Equal(["Q3"], Names(await Service.ListFoldersByLabelsDescendantsAsync(app, ["urgent"], bob)));
        Assert.Equal(["urgent"], (await Service.ListLabelsByUserAsync(app, bob, false)).Select(x => x.ObjectCode));
        // Passing true also brings the "draft" label from bob's file in Home.
        Assert.Equal(["draft", "urgent"], (await Service.ListLabelsByUserAsync(app, bob, true)).Select(x => x.ObjectCode).Order());
        Assert.Equal(["urgent"], (await Service.ListLabelsByUserFoldersAsync(app, "folder-map", bob)).Select(x => x.ObjectCode));
        Assert.Equal(["urgent"], (await Service.FindAsync(app, plans)).LabelsObjs.Select(x => x.ObjectCode));
        // Carol holds only "clerk", so asking for nodes related to "auditor" gives her nothing.
        Assert.Empty((await Service.GetNodesByUserAsync(app, Nodes.User("carol", "clerk"), new NodeQueryModel { RelatedRoles = ["auditor"] })).Content);
    }

    [Fact]
    public async Task KeywordsContentSearchableAndPatchesChangeOnlyTheirFields()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var id = (await Service.SaveAsync(app, Nodes.Folder("Minutes"), false, false, alice)).Id;
        var other = (await Service.SaveAsync(app, Nodes.Folder("Agenda"), false, false, alice)).Id;

        Assert.Equal("board budget", (await Service.SaveKeywordsAsync(app, id, "board budget", alice)).Keywords);
        Assert.Equal("Approved the budget.", (await Service.SaveContentAsync(app, id, "Approved the budget.", alice)).Content);
        // The result is the number of nodes updated, 2 here.
        Assert.Equal(2, await Service.SaveIsSearchableAsync(app, [id, other], true, alice));
        // The patch entity sets only Description, so Name and the fields set above stay as they
        // were.
        var patched = await Service.PatchUpdateInfoAsync(app, id, new NodeEntity { Description = "March meeting" }, false, alice);

        var stored = await Service.FindAsync(app, id);
        Assert.Equal(("March meeting", "Minutes"), (patched.Description, patched.Name));
        Assert.Equal(("board budget", "Approved the budget.", true, "March meeting"), (stored.Keywords, stored.Content, stored.IsSearchable, stored.Description));
        Assert.True((await Service.FindAsync(app, other)).IsSearchable);
        // Full-text search matches the description set by the patch.
        Assert.Equal(["Minutes"], Names(await Service.ListAllAsync(app, new NodeQueryModel { FullTextSearch = "March" })));
        // "a" appears in Minutes' content and description, but only Agenda also matches the list
        // word "agenda".
        Assert.Equal(["Agenda"], Names(await Service.ListAllAsync(app, new NodeQueryModel { FullTextSearch = "a", ListTextSearch = ["agenda"] })));
    }

    [Fact]
    public async Task FolderWithChildrenOrFilesIsNotDeletedAndTheTypedDeleteChecksTheType()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var box = (await Service.SaveAsync(app, Nodes.Folder("Box"), false, false, alice)).Id;
        var inner = (await Service.SaveAsync(app, Nodes.Folder("Inner", box), false, false, alice)).Id;
        var tray = (await Service.SaveAsync(app, Nodes.Folder("Tray"), false, false, alice)).Id;
        // The file alone is enough to block deleting Tray.
        await Nodes.File(_fixture, app, "scan.png", tray, alice);
        // A typed save places Drawer under its type's root node, which becomes Drawer's ParentId.
        var drawer = await Service.SaveAsync(app, new NodeEntity { NodeTypeObj = NodeTypeEnum.Folder, Name = "Drawer", Type = "cabinet-map" }, false, false, alice);

        Assert.Equal(INodeService.Message_NodeContainsChildren, (await Assert.ThrowsAsync<InvalidOperationException>(() => Service.DeleteAsync(app, box, alice))).Message);
        Assert.Equal(INodeService.Message_NodeContainsChildren, (await Assert.ThrowsAsync<InvalidOperationException>(() => Service.DeleteAsync(app, tray, alice))).Message);
        // The typed delete is aimed at that type node, which still holds Drawer.
        Assert.Equal(INodeService.Message_NodeContainsChildren, (await Assert.ThrowsAsync<InvalidOperationException>(() => Service.DeleteAsync(app, "cabinet-map", drawer.ParentId.Value, alice))).Message);

        // Inner goes first, so Box is empty when its own delete runs.
        Assert.True((await Service.DeleteAsync(app, inner, alice)).IsDeleted);
        Assert.True((await Service.DeleteAsync(app, box, alice)).IsDeleted);
        Assert.True((await Service.DeleteAsync(app, "cabinet-map", drawer.Id, alice)).IsDeleted);
        Assert.Null(await Service.FindAsync(app, box));
        // Among the roots, Tray remains, along with "type-root", the root that holds the type node
        // made by the typed save.
        Assert.Equal(["Tray", "type-root"], Names(await Service.ListAllAsync(app, new NodeQueryModel())));
    }

    [Fact]
    public async Task RelatedFolderIsSetAndListedByTheObject()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var id = (await Service.SaveAsync(app, Nodes.Folder("Bridge works"), false, false, alice)).Id;
        var project = Guid.NewGuid();

        // Linking to a project sets ObjectId, ObjectType and RelatedProjectId all from the given
        // project.
        var related = await Service.SetRelatedFolder(app, INodeBaseService.ObjectTypeProject, project, id, alice.UserId);

        Assert.Equal((project, INodeBaseService.ObjectTypeProject, project), (related.ObjectId.Value, related.ObjectType, related.RelatedProjectId.Value));
        Assert.Equal(["Bridge works"], Names(await Service.ListFoldersByRelatedObjectId(app, project)));
        Assert.Empty(await Service.ListFoldersByRelatedObjectId(app, Guid.NewGuid()));
        // With the task type and a node id that does not exist, the call throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Service.SetRelatedFolder(app, INodeBaseService.ObjectTypeTask, project, Guid.NewGuid(), alice.UserId));

        var (fond, archiveType) = (Guid.NewGuid(), Guid.NewGuid());
        var filed = Nodes.Folder("Filed");
        (filed.RelatedFondId, filed.RelatedArchiveTypeId) = (fond, archiveType);
        filed.RelatedObjsJson = $"[{{\"ObjectId\":\"{project}\",\"ObjectType\":\"contract\"}}]";
        var stored = await Service.SaveAsync(app, filed, false, false, alice);
        Assert.Equal((archiveType, INodeRelationBaseExtensions.ObjectTypeArchiveType), (stored.ObjectId.Value, stored.ObjectType));
        // The relation query matches the ObjectType "contract" held in RelatedObjsJson.
        Assert.Equal(["Filed"], Names(await Service.ListAllAsync(app, new NodeQueryModel { RelationQuery = new RelationQueryModel { ObjectTypes = ["contract"] } })));
    }

    [Fact]
    public async Task AccessListChangesReachTheDescendantsInTheBackground()
    {
        var app = Guid.NewGuid();
        RequestUser alice = Nodes.User("alice"), bob = Nodes.User("bob"), carol = Nodes.User("carol");
        var top = await Service.SaveAsync(app, Nodes.Folder("Top"), false, false, alice);
        var middle = (await Service.SaveAsync(app, Nodes.Folder("Middle", top.Id), false, false, alice)).Id;
        var bottom = (await Service.SaveAsync(app, Nodes.Folder("Bottom", middle), false, false, alice)).Id;
        // Looks up a user's entry by the user id string, as Nodes.Entry writes it.
        bool Has(NodeBaseEntity node, RequestUser user) => node.ACLObject.ACLItems.Any(x => x.ObjectId == user.UserId.ToString());

        // A patched access list is passed down, level by level, by UpdateChildrenAclJob.
        await Service.PatchUpdateInfoAsync(app, top.Id, new NodeEntity { ACLObject = new ACLObject { ACLItems = [Nodes.Entry(bob, AccessType.View)] } }, false, alice);
        // Polling is needed because the entry reaches Bottom only through the background job.
        Assert.True(await Nodes.Eventually(async () => Has(await Service.FindAsync(app, bottom), bob)));
        // Since the job works level by level, Middle already holds the entry once Bottom does, so
        // no polling is needed here.
        Assert.True(Has(await Service.FindAsync(app, middle), bob));

        // A full save changes only the node; UpdateNodeACL takes its ancestors' items into a node and queues its children.
        var changed = Nodes.Folder("Top", null, Nodes.Entry(carol, AccessType.View));
        changed.Id = top.Id;
        await Service.SaveAsync(app, changed, false, false, alice);
        // Read straight from the repository, Middle shows that the full save passed carol's entry
        // nowhere.
        var stored = await _fixture.Get<INodeRepository>().FindAsync(app, middle, true);
        Assert.False(Has(stored, carol));
        // UpdateNodeACL is reached through the NodeService class, not through the interface.
        await ((NodeService)Service).UpdateNodeACL(app, stored, alice.UserId);
        var updated = await Service.FindAsync(app, middle);
        // Middle now has carol from Top and still keeps bob, so the update adds items and does not
        // replace them.
        Assert.True(Has(updated, carol) && Has(updated, bob));
        // The children queued by UpdateNodeACL pass the entry on to Bottom in the background.
        Assert.True(await Nodes.Eventually(async () => Has(await Service.FindAsync(app, bottom), carol)));
    }

    [Fact]
    public async Task RenamingOrMovingAFolderRewritesItsDescendantsPathsInTheBackground()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var projects = (await Service.SaveAsync(app, Nodes.Folder("Projects"), false, false, alice)).Id;
        var reports = (await Service.SaveAsync(app, Nodes.Folder("Reports", projects), false, false, alice)).Id;
        var q1 = (await Service.SaveAsync(app, Nodes.Folder("Q1", reports), false, false, alice)).Id;
        var archive = (await Service.SaveAsync(app, Nodes.Folder("Archive"), false, false, alice)).Id;

        // Renaming and changing the code starts a background rewrite of the descendants' paths.
        await Service.PatchUpdateInfoAsync(app, projects, new NodeEntity { Name = "Work", Code = "work" }, false, alice);
        Assert.True(await Nodes.Eventually(async () => (await Service.FindAsync(app, q1)).CompleteName == "Work/Reports/Q1"));
        var renamed = await Service.FindAsync(app, q1);
        // CompletePath holds ids, so a rename leaves it as it was.
        Assert.Equal(("work/reports/q1", $"{projects}/{reports}/{q1}"), (renamed.CompleteCode, renamed.CompletePath));

        var move = Nodes.Folder("Reports", archive);
        move.Id = reports;
        // A full save with a new ParentId moves Reports under Archive.
        await Service.SaveAsync(app, move, false, false, alice);
        Assert.True(await Nodes.Eventually(async () => (await Service.FindAsync(app, q1)).CompleteName == "Archive/Reports/Q1"));
        var moved = await Service.FindAsync(app, q1);
        Assert.Equal(("archive/reports/q1", $"{archive}/{reports}/{q1}"), (moved.CompleteCode, moved.CompletePath));
        Assert.Equal(["Archive", "Reports", "Q1"], moved.Ancestors.Select(x => x.Name));
    }

    [Fact]
    public async Task MovingAFolderAgainAndAgainRewritesItsChildrensPathsAfterTheirAccessLists()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var branch = (await Service.SaveAsync(app, Nodes.Folder("Branch"), false, false, alice)).Id;
        var leaf = (await Service.SaveAsync(app, Nodes.Folder("Leaf", branch), false, false, alice)).Id;
        // Six twigs, each holding a bud, give every move more background work than the leaf path
        // alone.
        foreach (var twig in await Service.SaveAsync(app, Enumerable.Range(1, 6).Select(x => Nodes.Folder($"Twig{x}", branch)), false, alice))
        {
            await Service.SaveAsync(app, Nodes.Folder("Bud", twig.Id), false, false, alice);
        }

        for (var move = 1; move <= 8; move++)
        {
            var tree = (await Service.SaveAsync(app, Nodes.Folder($"Tree{move}"), false, false, alice)).Id;
            // This overload takes no extra flag. Each move waits for Leaf's path before the next
            // move starts.
            await Service.PatchUpdateInfoAsync(app, branch, new NodeEntity { ParentId = tree }, alice);
            Assert.True(await Nodes.Eventually(async () => (await Service.FindAsync(app, leaf)).CompleteName == $"Tree{move}/Branch/Leaf"));
        }
    }

    [Fact]
    public async Task TypedNodesGoUnderTheirTypeRootAndEachUserGetsOneNode()
    {
        var app = Guid.NewGuid();
        var alice = Nodes.User("alice");
        var lease = await Service.SaveAsync(app, new NodeEntity { NodeTypeObj = NodeTypeEnum.Folder, Name = "Lease", Type = "contract-map" }, false, false, alice);

        // The type node id is derived from the application id and the type string, so repeated
        // calls give the same id. It is the parent that Lease was given when it was saved.
        var typeNode = await Service.CreateTypedNodeIfNeeded(app, "contract-map");
        Assert.Equal(GuidUtils.GenerateGuidFromString($"TYPE-{app}-contract-map"), typeNode);
        Assert.Equal((typeNode, "type-root/type-contract-map/Lease"), (lease.ParentId, lease.CompleteName));
        var type = await Service.FindAsync(app, typeNode.Value);
        // The type node is owned by the administrator id and sits under "type-root".
        Assert.Equal(("typeroot-map", "type-root/type-contract-map", UserConstants.AdministratorId), (type.Type, type.CompleteName, type.OwnerId.Value));
        // The ancestor types are the root's "root-map" and the type node's own "typeroot-map".
        Assert.Equal(["root-map", "typeroot-map"], type.Ancestors.Select(x => x.Type));
        // The default "folder-map" type has no type node, so null comes back.
        Assert.Null(await Service.CreateTypedNodeIfNeeded(app, "folder-map"));

        var userNode = await Service.CreateUserNodeIfNeeded(app, alice);
        Assert.Equal(NodeUtils.GenerateUsersRootNodeId(app, alice.UserId), userNode);
        // The user node id is also derived, so a second call returns the same node.
        Assert.Equal(userNode, await Service.CreateUserNodeIfNeeded(app, alice));
        var stored = await Service.FindAsync(app, userNode);
        Assert.Equal(("userfolder-map", "Users/alice", UserConstants.AdministratorId), (stored.Type, stored.CompleteName, stored.OwnerId.Value));
        // User folders sit under a parent of type "userroot-map".
        Assert.Equal("userroot-map", (await Service.FindAsync(app, stored.ParentId.Value)).Type);
    }
}
