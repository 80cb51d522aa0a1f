/*
 * Exercises IWorkContentService against the shared fixture database: saving versions of a node
 * singly or in batches, updating by id, finding, listing, paging, metadata filtering and deleting.
 * Every test uses fresh application and node GUIDs, so rows written by other tests in the same
 * database never enter its counts. The service is resolved anew on each use, and the assertions
 * fix the paging defaults and sort order the service applies.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata.Enums;

namespace Tests;

[Collection(nameof(ServicesFixture))]
public class WorkContentTests
{
    private readonly ServicesFixture _fixture;

    public WorkContentTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Each access resolves through a new scope, so a later read does not reuse the context of the
    /// previous call.
    /// </summary>
    private IWorkContentService Service => _fixture.Get<IWorkContentService>();

    /// <summary>
    /// Id is left empty so that SaveAsync inserts; Code simply repeats Name.
    /// </summary>
    private static WorkContentEntity Version(Guid nodeId, string name) => new() { FkNodeId = nodeId, Name = name, Code = name };

    [Fact]
    public async Task VersionsOfANodeAreSavedFoundListedAndDeleted()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        var actor = Guid.NewGuid();
        // Three versions of node and one of another node; every row gets a non-empty Id, and
        // ApplicationId and OwnerId come from the app and actor arguments.
        var saved = (await Service.SaveAsync(app, new[] { Version(node, "a"), Version(node, "b"), Version(node, "c"), Version(Guid.NewGuid(), "other") }, actor)).ToList();
        Assert.All(saved, x => Assert.NotEqual(Guid.Empty, x.Id));

        var first = await Service.FindAsync(app, saved[0].Id);
        Assert.Equal(("a", node, app, actor), (first.Name, first.FkNodeId, first.ApplicationId, first.OwnerId));

        // Saving an existing id changes that row; the cached copy read above is dropped.
        var changed = Version(node, "a2");
        changed.Id = saved[0].Id;
        changed.Description = "second version";
        await Service.SaveAsync(app, changed, actor);
        var reread = await Service.FindAsync(app, saved[0].Id);
        Assert.Equal(("a2", "second version"), (reread.Name, reread.Description));
        // Reading with the third argument true returns the same name, so both read paths see the
        // update.
        Assert.Equal(reread.Name, (await Service.FindAsync(app, saved[0].Id, true)).Name);

        // Returns saved[0], the row changed last, rather than "c", the row inserted last.
        var latest = await Service.FindLastestByNodeAsync(app, node);
        Assert.Equal((app, saved[0].Id), (latest.ApplicationId, latest.Id));
        Assert.Equal(new[] { "a2", "b", "c" }, (await Service.ListByNodeAsync(app, node, new WorkContentQueryModel())).Select(x => x.Name).OrderBy(x => x));
        // Order follows the requested ids ("c" then "a2"), and the unknown id is skipped.
        Assert.Equal(new[] { "c", "a2" }, (await Service.ListByIdsAsync(app, new[] { saved[2].Id, Guid.NewGuid(), saved[0].Id })).Select(x => x.Name));

        var page = await Service.GetAllAsync(app, new WorkContentQueryModel { PageSize = 3, CurrentPage = 2 });
        // All four rows of app count, across both nodes; with three per page that gives two pages,
        // the second holding one row.
        Assert.Equal((4, 2, 1), (page.TotalRecords, page.TotalPages, page.Content.Count()));

        var idObjects = await Service.ListIdObjectsAsync(app, new WorkContentQueryModel { ListNodeId = new[] { node } });
        Assert.Equal(saved.Take(3).Select(x => x.Id).OrderBy(x => x), idObjects.Select(x => x.Id).OrderBy(x => x));
        Assert.All(idObjects, x => Assert.Equal(app, x.ApplicationId));

        // DeleteAsync returns the removed row; afterwards it is not found, the node lists two, and
        // another application lists none.
        Assert.Equal("b", (await Service.DeleteAsync(app, saved[1].Id, actor)).Name);
        Assert.Null(await Service.FindAsync(app, saved[1].Id));
        Assert.Equal(2, (await Service.ListByNodeAsync(app, node, new WorkContentQueryModel())).Count());
        Assert.Empty(await Service.ListByNodeAsync(Guid.NewGuid(), node, new WorkContentQueryModel()));
    }

    [Fact]
    public async Task SavingAVersionAgainReplacesItsContentAndType()
    {
        var app = Guid.NewGuid();
        var version = Version(Guid.NewGuid(), "draft");
        version.Content = "first text";
        var saved = await Service.SaveAsync(app, version, Guid.NewGuid());

        var changed = Version(version.FkNodeId, "final");
        (changed.Id, changed.Content, changed.Type) = (saved.Id, "second text", "contract-map");
        await Service.SaveAsync(app, changed, Guid.NewGuid());

        var reread = await Service.FindAsync(app, saved.Id, true);
        Assert.Equal(("final", "second text", "contract-map"), (reread.Name, reread.Content, reread.Type));
    }

    [Fact]
    public async Task AVersionOfAnotherApplicationIsNeitherOverwrittenNorDeleted()
    {
        var (app, other) = (Guid.NewGuid(), Guid.NewGuid());
        var saved = await Service.SaveAsync(app, Version(Guid.NewGuid(), "mine"), Guid.NewGuid());

        var foreign = Version(saved.FkNodeId, "theirs");
        foreign.Id = saved.Id;
        // The same id under another application: saving throws, deleting returns null, and the row
        // keeps the name "mine".
        await Assert.ThrowsAnyAsync<Exception>(() => Service.SaveAsync(other, foreign, Guid.NewGuid()));
        Assert.Null(await Service.DeleteAsync(other, saved.Id, Guid.NewGuid()));

        Assert.Equal("mine", (await Service.FindAsync(app, saved.Id, true)).Name);
    }

    [Fact]
    public async Task VersionsAreFilteredByTheirMetadata()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        var saved = (await Service.SaveAsync(app, new[] { Version(node, "signed"), Version(node, "draft") }, Guid.NewGuid())).ToList();
        // Only the first version gets the text field State = "signed"; the query's single EQ
        // filter on that field must leave "draft" out.
        var state = new MetadataEntity { MetaFieldName = "State", FieldType = MetafieldTypeEnum.Text, StringValue = "signed" };
        await _fixture.Get<IMetadataService>().AddAsync(app, saved[0].Id, state, new RequestUser { UserId = Guid.NewGuid() });
        var query = new WorkContentQueryModel { MetaDataQueries = [new() { Filters = [new() { FieldName = "State", LinkCombineOperators = "AND", Compare = [new() { FieldOperator = "EQ", DataType = "TEXT", FieldValues = "signed" }] }] }] };

        Assert.Equal(new[] { "signed" }, (await Service.GetAllAsync(app, query)).Content.Select(x => x.Name));
    }

    [Fact]
    public async Task VersionWithoutNodeIsRefusedAndNothingOfItsBatchIsSaved()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();

        // The second item has Guid.Empty as node; the whole call fails, and the null latest
        // version below shows the valid first item was not stored either.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => Service.SaveAsync(app, new[] { Version(node, "kept back"), Version(Guid.Empty, "no node") }, Guid.NewGuid()));

        Assert.Equal("FkNodeIdIsMissing", error.Message);
        Assert.Null(await Service.FindLastestByNodeAsync(app, node));
    }

    [Fact]
    public async Task MissingVersionIsNullAndItsDeleteReturnsNull()
    {
        var app = Guid.NewGuid();

        Assert.Null(await Service.FindAsync(app, Guid.NewGuid()));
        Assert.Null(await Service.DeleteAsync(app, Guid.NewGuid(), Guid.NewGuid()));
    }

    [Fact]
    public async Task ListsTakePageOneOfTwentyByNodeTypeThenName()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        // i = 0 names v20 and i = 20 names v00, so the rows are inserted from v20 down to v00.
        var versions = Enumerable.Range(0, 21).Select(i => Version(node, $"v{20 - i:00}")).ToList();
        versions[20].NodeType = "Folder"; // v00, but "-NodeType" puts it first
        await Service.SaveAsync(app, versions, Guid.NewGuid());

        // NodeId is set to another GUID to show that ListByNodeAsync writes node, PageSize 20 and
        // CurrentPage 1 into the query it receives.
        var query = new WorkContentQueryModel { NodeId = Guid.NewGuid() };
        var listed = (await Service.ListByNodeAsync(app, node, query)).Select(x => x.Name).ToList();

        Assert.Equal((node, 20, 1), (query.NodeId, query.PageSize, query.CurrentPage));
        // Page one holds 20 of the 21 rows: v00 first by NodeType, then v01 to v19 by name; v20
        // falls to page two.
        Assert.Equal(new[] { "v00" }.Concat(Enumerable.Range(1, 19).Select(i => $"v{i:00}")), listed);

        // Newest modification first also gives v00, v01, … because the rows were inserted from v20
        // down; 21 rows at 20 per page make two pages.
        var page = await Service.GetAllAsync(app, new WorkContentQueryModel { Sort = "-LastModifiedOnDate" });
        Assert.Equal((21, 20, 1, 2), (page.TotalRecords, page.PageSize, page.CurrentPage, page.TotalPages));
        Assert.Equal(listed, page.Content.Select(x => x.Name));

        // Descending name with one row per page leaves only v20.
        Assert.Equal("v20", (await Service.GetAllAsync(app, new WorkContentQueryModel { Sort = "-Name", PageSize = 1 })).Content.Single().Name);
    }
}
