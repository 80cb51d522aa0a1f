/*
 * Tests for the node relations service, which stores typed links from a node to related nodes, and
 * for the user node repository, which keeps each user's root node ids as a JSON string. Relation
 * calls are scoped by both application and node id, so a relation under another node is never
 * listed, saved over or deleted. The user node repository keeps one row per application and user,
 * and saving again for the same pair replaces it.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using UserNodes = GALREVAN.FileManagementService.Business.UserNode;

namespace Tests;

[Collection(nameof(ServicesFixture))]
public class NodeRelationsAndUserNodeTests
{
    private readonly ServicesFixture _fixture;

    public NodeRelationsAndUserNodeTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    private INodeRelationsService Service => _fixture.Get<INodeRelationsService>();

    private static NodeRelationsEntity Link(Guid relatedNodeId, string type) =>
        new() { RelatedNodeId = relatedNodeId, RelationType = type };

    [Fact]
    public async Task RelationsOfANodeAreAddedListedSavedAndDeleted()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        var (target1, target2, target3) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // AddAsync stamps the application and node ids onto the entity, as checked below.
        var single = await Service.AddAsync(app, node, Link(target1, "reference"));
        var added = (await Service.AddAsync(app, node, new[] { Link(target2, "reference"), Link(target3, "copy") })).ToList();
        // The same target under another node checks that node-scoped lists leave it out.
        await Service.AddAsync(app, Guid.NewGuid(), Link(target1, "reference"));
        Assert.Equal((app, node), (single.ApplicationId, single.NodeId));

        Assert.Equal(3, (await Service.ListByNodeAsync(app, node)).Count());
        Assert.Equal(new[] { target3 }, (await Service.ListByNodeAsync(app, node, "copy")).Select(x => x.RelatedNodeId));

        var editor = Guid.NewGuid();
        // This reuses added[1]'s id, the "copy" link to target3, and turns it into a reference to
        // target1. SaveAsync takes no user, so LastModifiedByUserId is stored as the caller set
        // it.
        var changed = new NodeRelationsEntity { Id = added[1].Id, RelatedNodeId = target1, RelationType = "reference", LastModifiedByUserId = editor };
        // One entry updates an existing row and one inserts a new one, so two rows come back.
        var saved = (await Service.SaveAsync(app, node, new[] { changed, Link(target2, "copy") })).ToList();
        Assert.Equal(2, saved.Count);
        var copies = (await Service.ListByNodeAsync(app, node, "copy")).ToList();
        // The only copy left is the new target2 link, since target3's copy was turned into a
        // reference.
        Assert.Equal(new[] { target2 }, copies.Select(x => x.RelatedNodeId));
        var reference = (await Service.GetAllAsync(app, new NodeRelationQuery { ListId = [added[1].Id] })).Content.Single();
        Assert.Equal((target1, editor), (reference.RelatedNodeId, reference.LastModifiedByUserId));

        // The random id matches nothing and is skipped, so only two rows are deleted.
        var deleted = await Service.DeleteAsync(app, node, new[] { single.Id, copies[0].Id, Guid.NewGuid() });
        Assert.Equal(2, deleted.Count());
        // The two rows from the batch add remain: target2's reference and the changed link.
        Assert.Equal(added.Select(x => x.Id).Order(), (await Service.ListByNodeAsync(app, node)).Select(x => x.Id).Order());
        // A row that exists under another node is not deleted through this node id.
        Assert.Empty(await Service.DeleteAsync(app, Guid.NewGuid(), new[] { added[1].Id }));
    }

    [Fact]
    public async Task UserRootNodesAreSavedThenReplaced()
    {
        var repository = _fixture.Get<UserNodes.IUserNodeRepository>();
        var app = Guid.NewGuid();
        var (alice, bob) = (Guid.NewGuid(), Guid.NewGuid());

        Assert.Null(await repository.FindAsync(app, alice));
        await repository.SaveAsync(app, new NodeUserEntity { UserId = alice, RootNodeIds = "[\"root-a\"]" });
        await repository.SaveAsync(app, new NodeUserEntity { UserId = bob, RootNodeIds = "[\"root-b\"]" });
        // A second save for alice replaces her row rather than adding one.
        await repository.SaveAsync(app, new NodeUserEntity { UserId = alice, RootNodeIds = "[\"root-a\",\"root-c\"]" });

        var found = await _fixture.Get<UserNodes.IUserNodeRepository>().FindAsync(app, alice);
        // ApplicationId is filled in from the app argument, not from the entity.
        Assert.Equal((alice, app, "[\"root-a\",\"root-c\"]"), (found.UserId, found.ApplicationId, found.RootNodeIds));
        Assert.Equal("[\"root-b\"]", (await repository.FindAsync(app, bob)).RootNodeIds);
        // Rows are keyed by application as well as user.
        Assert.Null(await repository.FindAsync(Guid.NewGuid(), alice));
    }
}
