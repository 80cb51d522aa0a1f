/*
 * Integration tests of IMetadataService against the shared database of ServicesFixture. Each test
 * uses a fresh application id, so rows written by other tests never match. Nodes are created
 * through INodeService first, and metadata rows are then added, saved, listed, found and queried.
 * The tests cover copying of caller entities, the split by IsMetadataContent, replacement on save
 * per node and kind, batch saves by id, all-or-nothing validation, node cache refresh, and the
 * order of before- and after-saved interceptors.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Metadata.Models.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>
/// xUnit gives every test in this collection the same fixture instance and does not run them in
/// parallel.
/// </summary>
[Collection(nameof(ServicesFixture))]
public class MetadataServiceTests
{
    private readonly ServicesFixture _fixture;
    private readonly RequestUser _actor = new() { UserId = Guid.NewGuid(), UserName = "editor" };

    public MetadataServiceTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// The service is resolved from the fixture each time this property is read.
    /// </summary>
    private IMetadataService Service => _fixture.Get<IMetadataService>();

    /// <summary>
    /// StringValue is filled alongside DoubleValue, so text operators can also match number rows.
    /// </summary>
    private static MetadataEntity Number(string name, double value) =>
        new() { MetaFieldName = name, FieldType = MetafieldTypeEnum.Decimal, DoubleValue = value, StringValue = value.ToString() };

    private static MetadataEntity Text(string name, string value) => new() { MetaFieldName = name, FieldType = MetafieldTypeEnum.Text, StringValue = value };

    /// <summary>
    /// Creates a node under the application and returns its id, which metadata rows then reference
    /// through NodeId.
    /// </summary>
    private async Task<Guid> NodeAsync(Guid app, string name) =>
        (await _fixture.Get<INodeService>().SaveAsync(app, new NodeEntity { Name = name }, false, false, _actor)).Id;

    /// <summary>
    /// One group, one filter and one compare, all linked by AND. With a single filter, a single
    /// matching row is enough.
    /// </summary>
    private static MetadataQuery Filter(string field, string op, string type, string value) => new()
    {
        MetaDataQueries = [new() { LinkCombineOperators = "AND", Filters = [new() { FieldName = field, LinkCombineOperators = "AND", Compare = [new() { FieldOperator = op, DataType = type, FieldValues = value }] }] }],
    };

    [Fact]
    public async Task AddedMetadataIsListedByNodeAndKindAndFoundByFieldName()
    {
        var app = Guid.NewGuid();
        var node = await NodeAsync(app, "Report");
        var amount = Number("Amount", 15);

        // The four AddAsync overloads take one entity or a list, with or without the content flag.
        // Without the flag, rows are stored as metadata, not content.
        var added = await Service.AddAsync(app, node, amount, _actor);
        await Service.AddAsync(app, node, [Text("Title", "Q1")], _actor);
        await Service.AddAsync(app, node, true, [Text("Summary", "short"), Text("Body", "long")], _actor);
        await Service.AddAsync(app, node, true, Text("Footer", "end"), _actor);

        // The caller's entity is copied: the stored row has its own id, node, application and kind.
        Assert.Equal((Guid.Empty, Guid.Empty), (amount.Id, amount.NodeId));
        Assert.NotEqual(Guid.Empty, added.Id);
        // The stored row takes its node and application from the arguments and keeps the typed
        // value.
        Assert.Equal((node, app, false, 15d), (added.NodeId, added.ApplicationId, added.IsMetadataContent, added.DoubleValue));

        // ListByParentAsync returns both kinds, 2 + 3 rows, and only for the given application.
        Assert.Equal(5, (await Service.ListByParentAsync(app, node)).Count());
        Assert.Empty(await Service.ListByParentAsync(Guid.NewGuid(), node));
        // With equal sort orders, the rows come back in field-name order.
        Assert.Equal(["Amount", "Title"], (await Service.ListAllAsync(app, node, false)).Select(x => x.MetaFieldName));
        Assert.Equal(["Body", "Footer", "Summary"], (await Service.ListAllAsync(app, node, true)).Select(x => x.MetaFieldName));

        Assert.Equal(added.Id, (await Service.FindMetadataByFieldNameAsync(app, node, "Amount")).Id);
        // The field-name finder only sees metadata rows unless the trailing flag is true. The
        // content finder only sees content rows.
        Assert.Null(await Service.FindMetadataByFieldNameAsync(app, node, "Summary"));
        Assert.Equal("short", (await Service.FindMetadataByFieldNameAsync(app, node, "Summary", true)).StringValue);
        Assert.Equal("long", (await Service.FindMetadataContentByFieldNameAsync(app, node, "Body")).StringValue);
        Assert.Null(await Service.FindMetadataContentByFieldNameAsync(app, node, "Title"));
        // Title is not content, so it is left out. The result follows field-name order, not the
        // order of the request.
        Assert.Equal(["Footer", "Summary"], (await Service.ListMetadataContentByFieldNamesAsync(app, node, ["Summary", "Footer", "Title"])).Select(x => x.MetaFieldName));
    }

    [Fact]
    public async Task AddToSeveralNodesGivesEveryNodeItsOwnCopyOfEachEntity()
    {
        var app = Guid.NewGuid();
        Guid a = await NodeAsync(app, "A"), b = await NodeAsync(app, "B"), c = await NodeAsync(app, "C");

        // Three nodes times two entities gives six rows, grouped by node in list order, each with
        // its own id.
        var added = (await Service.AddAsync(app, [a, b, c], false, [Text("Title", "T"), Number("Amount", 1)], _actor)).ToList();
        var tagged = (await Service.AddAsync(app, [a, b], true, Text("Tag", "x"), _actor)).ToList();

        Assert.Equal([a, a, b, b, c, c], added.Select(x => x.NodeId));
        Assert.Equal(6, added.Select(x => x.Id).Distinct().Count());
        Assert.Equal([a, b], tagged.Select(x => x.NodeId));
        Assert.All(tagged, x => Assert.True(x.IsMetadataContent));
        // Node a has two rows from the first call and one content row from the second.
        Assert.Equal(3, (await Service.ListByParentAsync(app, a)).Count());
        Assert.Equal(2, (await Service.ListByParentAsync(app, c)).Count());
    }

    [Fact]
    public async Task SaveForANodeReplacesItsRowsOfThatKindOnly()
    {
        var app = Guid.NewGuid();
        var node = await NodeAsync(app, "Report");
        await Service.AddAsync(app, node, [Text("Title", "old"), Number("Amount", 1)], _actor);
        await Service.AddAsync(app, node, true, Text("Summary", "kept"), _actor);

        // A save for one node replaces all of that node's rows of the same kind, so Amount is
        // gone. The content Summary is untouched until the content save replaces it and adds Body.
        var saved = await Service.SaveAsync(app, node, Text("Title", "new"), _actor);
        await Service.SaveAsync(app, node, true, [Text("Summary", "replaced"), Text("Body", "b")], _actor);

        Assert.Equal((node, false), (saved.NodeId, saved.IsMetadataContent));
        Assert.Equal(["Title"], (await Service.ListAllAsync(app, node, false)).Select(x => x.MetaFieldName));
        Assert.Equal("new", (await Service.FindMetadataByFieldNameAsync(app, node, "Title")).StringValue);
        Assert.Equal(["Body", "Summary"], (await Service.ListAllAsync(app, node, true)).Select(x => x.MetaFieldName));
        Assert.Equal("replaced", (await Service.FindMetadataContentByFieldNameAsync(app, node, "Summary")).StringValue);
    }

    [Fact]
    public async Task BatchSaveKeepsGivenIdsAndUpdatesTheirRows()
    {
        var app = Guid.NewGuid();
        Guid a = await NodeAsync(app, "A"), b = await NodeAsync(app, "B");
        var title = Text("Title", "first");
        title.NodeId = a;

        // The batch save takes each node from the entity. After the call, the caller's title
        // carries the stored id, so the second call updates that row instead of adding one.
        var saved = (await Service.SaveAsync(app, [title, new MetadataEntity { NodeId = b, MetaFieldName = "Flag", BooleanValue = true }], _actor)).ToList();
        title.StringValue = "second";
        await Service.SaveAsync(app, [title], _actor);

        Assert.All(saved, x => Assert.Equal(app, x.ApplicationId));
        Assert.NotEqual(Guid.Empty, title.Id);
        Assert.Equal(title.Id, saved[0].Id);
        Assert.Equal("second", (await Service.FindMetadataByFieldNameAsync(app, a, "Title")).StringValue);
        Assert.True((await Service.FindMetadataByFieldNameAsync(app, b, "Flag")).BooleanValue);
        Assert.Single(await Service.ListByParentAsync(app, a));

        // A row of another application with the same id is not taken over: the insert fails.
        await Assert.ThrowsAnyAsync<System.Data.Common.DbException>(() => Service.SaveAsync(Guid.NewGuid(), [title], _actor));
        // The failed save for another application leaves the existing row as it was.
        Assert.Equal("second", (await Service.FindMetadataByFieldNameAsync(app, a, "Title")).StringValue);
    }

    [Fact]
    public async Task AFieldWithoutANameIsRefusedAndNothingIsSaved()
    {
        var app = Guid.NewGuid();
        var node = await NodeAsync(app, "Report");
        var named = Text("Title", "t");
        named.NodeId = node;

        // One entity without a name fails the whole batch, so the valid Title is not stored
        // either.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => Service.SaveAsync(app, [named, new MetadataEntity { NodeId = node, StringValue = "no name" }], _actor));

        Assert.Equal(IMetadataService.Message_MetaFieldNameNotNullOrEmpty, error.Message);
        Assert.Empty(await Service.ListByParentAsync(app, node));
    }

    [Fact]
    public async Task QueriesFilterByMetadataAndGiveRowsOrNodeIds()
    {
        var app = Guid.NewGuid();
        Guid a = await NodeAsync(app, "A"), b = await NodeAsync(app, "B");
        await Service.AddAsync(app, a, [Number("Amount", 15), Text("Title", "Report")], _actor);
        await Service.AddAsync(app, a, true, Text("Summary", "s"), _actor);
        await Service.AddAsync(app, b, [Number("Amount", 5)], _actor);

        // Node a has three rows; its id comes back once.
        Assert.Equal([a], await Service.ListNodeIdsAsync(app, Filter("Amount", "GE", "NUMBER", "10")));
        // "port" is found inside "Report". The query then returns the matching node's non-content
        // rows, including Amount, in descending name order; node b does not match and is left out.
        var query = Filter("Title", "INCLUDE", "LIST", "port");
        query.IsMetadataContent = false;
        query.Sort = "-MetaFieldName";
        Assert.Equal(["Title", "Amount"], (await Service.ListAllAsync(app, query)).Select(x => x.MetaFieldName));
        // Without a sort the rows come by SortOrder, then field name; PageSize pages them.
        Assert.Equal(["Summary"], (await Service.ListAllAsync(app, new MetadataQuery { NodeIds = [a], PageSize = 1, CurrentPage = 2 })).Select(x => x.MetaFieldName));
    }

    [Fact]
    public async Task AFilterWithoutALinkOperatorMatchesByItsOneCompare()
    {
        var app = Guid.NewGuid();
        Guid a = await NodeAsync(app, "A"), b = await NodeAsync(app, "B");
        await Service.AddAsync(app, a, Text("Color", "blue"), _actor);
        await Service.AddAsync(app, b, Text("Color", "red"), _actor);
        // Neither the group nor the filter has a link operator, yet the one compare still selects
        // only node a.
        var query = new MetadataQuery { MetaDataQueries = [new() { Filters = [new() { FieldName = "Color", Compare = [new() { FieldOperator = "EQ", DataType = "TEXT", FieldValues = "blue" }] }] }] };

        Assert.Equal([a], await Service.ListNodeIdsAsync(app, query));
    }

    [Fact]
    public async Task GroupsSkipEmptyOnesJoinWithoutAnOperatorAndCountOnlyFiltersWithCompares()
    {
        var app = Guid.NewGuid();
        Guid a = await NodeAsync(app, "A"), b = await NodeAsync(app, "B"), c = await NodeAsync(app, "C");
        await Service.AddAsync(app, a, [Text("Color", "blue"), Text("Size", "3")], _actor);
        await Service.AddAsync(app, b, Text("Color", "red"), _actor);
        await Service.AddAsync(app, c, [Text("Color", "blue"), Text("Size", "4")], _actor);
        static MetadataFilterObject Is(string field, string value) => new() { FieldName = field, Compare = [new() { FieldOperator = "EQ", DataType = "TEXT", FieldValues = value }] };
        // An empty first group, a lower-case "and" group with a filter without compares and no operator to the next group.
        var query = new MetadataQuery
        {
            MetaDataQueries = [new() { Filters = [] }, new() { LinkCombineOperators = "and", Filters = [Is("Color", "blue"), Is("Size", "3"), new() { FieldName = "Shape", Compare = [] }] }, new() { Filters = [Is("Color", "red")] }],
        };

        // The empty first group is skipped. The "and" group needs two matching rows, since Shape
        // has no compares: a matches both Color and Size, while c matches only Color. b comes in
        // through the third group. Both sides are sorted because the order of ids is not fixed.
        Assert.Equal(new[] { a, b }.Order(), (await Service.ListNodeIdsAsync(app, query)).Order());
    }

    [Fact]
    public async Task SavingInvalidatesTheCachedNode()
    {
        var app = Guid.NewGuid();
        var node = await NodeAsync(app, "Report");
        // A node without metadata may have a null MetadataObj.
        Assert.Empty((await _fixture.Get<INodeService>().FindAsync(app, node)).MetadataObj ?? []);

        await Service.AddAsync(app, node, Text("Title", "cached?"), _actor);

        // Reading the node after the add shows the new field, so no stale cached copy is returned.
        Assert.Equal(["Title"], (await _fixture.Get<INodeService>().FindAsync(app, node)).MetadataObj.Select(x => x.FieldName));
    }

    [Fact]
    public async Task InterceptorsSeeEachSavedItemInOrderAndTheChangedNodes()
    {
        var log = new List<string>();
        // A separate provider uses the same configuration and connection string, so it sees the
        // nodes created through the fixture. The log is a singleton shared by all recorders.
        using var services = new ServiceCollection().AddLogging()
            .AddFileManagementService(_fixture.Configuration, options => options.UseSqlite(new SqlServerStandIn.SqlServerConnection(_fixture.ConnectionString), true))
            .AddSingleton(log)
            .AddScoped<IMetadataBeforeSavedInterceptor>(x => new Recorder(x.GetRequiredService<List<string>>(), "before", 2))
            .AddScoped<IMetadataBeforeSavedInterceptor>(x => new Recorder(x.GetRequiredService<List<string>>(), "first", 1))
            .AddScoped<IMetadataAfterSavedInterceptor>(x => new Recorder(x.GetRequiredService<List<string>>(), "after", 0))
            .BuildServiceProvider();
        // The interceptors are scoped, so the service is resolved inside a scope.
        using var scope = services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IMetadataService>();
        var app = Guid.NewGuid();
        Guid a = await NodeAsync(app, "A"), b = await NodeAsync(app, "B");

        await service.AddAsync(app, [a, b], false, [Text("Title", "t")], _actor);
        // The save for one node runs the after-saved hooks only.
        await service.SaveAsync(app, a, Text("Note", "n"), _actor);

        // For each node in turn, the before-saved hooks run in ascending Order ("first" is 1,
        // "before" is 2). The after-saved hooks then run per entity, then once with all changed
        // node ids. A save for one node adds only the after-saved calls.
        Assert.Equal([
            $"first Title {a}", $"before Title {a}", $"first Title {b}", $"before Title {b}",
            $"after Title {a}", $"after Title {b}", $"after nodes {a},{b}",
            $"after Note {a}", $"after nodes {a}",
        ], log);
        // A hook's change to the entity is what gets stored.
        Assert.Equal("t (first)", (await service.FindMetadataByFieldNameAsync(app, b, "Title")).FieldValueTexts);
    }

    /// <summary>
    /// One Recorder is created per registration and logs every call into the shared list. Only the
    /// "after" registration receives the node-list calls.
    /// </summary>
    private sealed class Recorder(List<string> log, string name, int order) : IMetadataBeforeSavedInterceptor, IMetadataAfterSavedInterceptor
    {
        public int Order { get; set; } = order;

        public Task Intercept(Guid applicationId, MetadataEntity metadata, RequestUser actor)
        {
            log.Add($"{name} {metadata.MetaFieldName} {metadata.NodeId}");
            // Only "first" rewrites FieldValueTexts, and because it runs before the row is stored,
            // its text is what the later read returns.
            if (name == "first")
                metadata.FieldValueTexts = $"{metadata.StringValue} (first)";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Node ids are joined with commas, in the order the service passes them.
        /// </summary>
        public Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor)
        {
            log.Add($"{name} nodes {string.Join(",", changedNodeIds)}");
            return Task.CompletedTask;
        }
    }
}
