/*
 * Runs IObjectRelationService, taken from a shared ServicesFixture, through saving, finding,
 * listing, paging and deleting relations, and checks each query filter. Every test makes its own
 * application Guid. Lookups, counts and deletes are scoped by that id, so records saved by other
 * tests on the same fixture never show up here. Saving a relation whose primary/object id pair
 * already exists updates that record: the creator stays and the new actor becomes the last
 * modifier.
 */
using GALREVAN.FileManagementService.Business.ObjectRelations;
using GALREVAN.FileManagementService.Models;

namespace Tests;

/// <summary>
/// xUnit gives every class in this collection the same ServicesFixture instance and does not run
/// those classes in parallel.
/// </summary>
[Collection(nameof(ServicesFixture))]
public class ObjectRelationTests
{
    private readonly ServicesFixture _fixture;

    public ObjectRelationTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    private IObjectRelationService Service => _fixture.Get<IObjectRelationService>();

    /// <summary>
    /// The JSON puts the object id in double quotes, the same quoted form the ListTextSearch terms
    /// use further down.
    /// </summary>
    private static ObjectRelationModel Relation(string primaryId, string objectId, int order, string type = "attachment") =>
        new() { PrimaryId = primaryId, ObjectId = objectId, Order = order, Type = type, RelatedObjsJson = $"{{\"name\":\"{objectId}\"}}" };

    [Fact]
    public async Task RelationsAreSavedFoundListedAndDeleted()
    {
        var app = Guid.NewGuid();
        var actor = Guid.NewGuid();
        // Three relations are saved: file-a sits under two primaries and file-b under one. The
        // save stamps each with the application id and sets the actor as both creator and last
        // modifier.
        var saved = await Service.SaveAsync(app, new[] { Relation("contract-1", "file-a", 1), Relation("contract-1", "file-b", 2), Relation("contract-2", "file-a", 3) }, actor);
        Assert.All(saved, x => Assert.Equal((app, actor, actor), (x.ApplicationId, x.CreatedByUserId, x.LastModifiedByUserId)));

        var editor = Guid.NewGuid();
        var changed = Relation("contract-1", "file-b", 9, "signature");
        changed.Description = "signed copy";
        // Same (contract-1, file-b) pair from another user, so this save updates the existing
        // record instead of adding one.
        await Service.SaveAsync(app, new[] { changed }, editor);

        var found = await Service.FindAsync(app, "contract-1", "file-b");
        Assert.Equal((9, "signature", "signed copy", actor, editor), (found.Order, found.Type, found.Description, found.CreatedByUserId, found.LastModifiedByUserId));
        // The same pair under an unknown application gives null, not an error.
        Assert.Null(await Service.FindAsync(Guid.NewGuid(), "contract-1", "file-b"));

        // Only contract-1 relations are listed, in Order order: file-a (1), then file-b (now 9).
        Assert.Equal(new[] { "file-a", "file-b" }, (await Service.ListAllAsync(app, new ObjectRelationQueryModel { PrimaryIds = ["contract-1"], Sort = "Order" })).Select(x => x.ObjectId));
        // Still three records, so the second save did not add a duplicate.
        Assert.Equal(3, (await Service.GetAllAsync(app, new ObjectRelationQueryModel())).TotalRecords);

        Assert.Equal("file-a", (await Service.DeleteAsync(app, "contract-2", "file-a")).ObjectId);
        // Deleting a pair that is already gone returns null.
        Assert.Null(await Service.DeleteAsync(app, "contract-2", "file-a"));
        // Deleting by primary ids removes every relation under contract-1, and the unknown
        // contract-9 is skipped. The result is sorted because its order is not fixed.
        Assert.Equal(new[] { "file-a", "file-b" }, (await Service.DeleteAsync(app, new[] { "contract-1", "contract-9" })).Select(x => x.ObjectId).OrderBy(x => x));
        Assert.Empty(await Service.ListAllAsync(app, new ObjectRelationQueryModel()));
    }

    [Fact]
    public async Task PagedListAppliesEachFilterAndItsSort()
    {
        var app = Guid.NewGuid();
        var day = new DateTime(2024, 3, 10);
        // Five relations p1/o1 to p5/o5 with Order 1 to 5. Even orders get type "even", odd ones
        // "odd".
        var relations = Enumerable.Range(1, 5).Select(i => Relation($"p{i}", $"o{i}", i, i % 2 == 0 ? "even" : "odd")).ToList();
        relations.ForEach(x =>
        {
            // Every date comes from Order i: published on day+i, starting day-i, ending day+10i.
            // Only o3 to o5 are published.
            x.IsPublish = x.Order > 2;
            x.PublishOnDate = day.AddDays(x.Order.Value);
            x.PublishStartDate = day.AddDays(-x.Order.Value);
            x.PublishEndDate = day.AddDays(10 * x.Order.Value);
        });
        await Service.SaveAsync(app, relations, Guid.NewGuid());

        async Task<IEnumerable<string>> Objects(ObjectRelationQueryModel query) => (await Service.GetAllAsync(app, query)).Content.Select(x => x.ObjectId);

        // A leading minus sorts descending.
        Assert.Equal(new[] { "o4", "o2" }, await Objects(new() { Type = "even", Sort = "-Order" }));
        Assert.Equal(new[] { "o3", "o4", "o5" }, await Objects(new() { IsPublish = true, Sort = "Order" }));
        Assert.Equal(new[] { "o1", "o5" }, await Objects(new() { ListTextSearch = ["\"o1\"", "\"o5\""], Sort = "Order" }));
        // Both id filters must hold: p2 to p4 and o1 to o3 overlap only in o2 and o3.
        Assert.Equal(new[] { "o2", "o3" }, await Objects(new() { PrimaryIds = ["p2", "p3", "p4"], ObjectIds = ["o1", "o2", "o3"], Sort = "Order" }));
        // Both bounds are inclusive: day+2 and day+3 match o2 and o3.
        Assert.Equal(new[] { "o2", "o3" }, await Objects(new() { PublishOnDateFrom = day.AddDays(2), PublishOnDateTo = day.AddDays(3), Sort = "Order" }));
        // Start dates day-4 (o4) and day-3 (o3) both fall on the bounds.
        Assert.Equal(new[] { "o3", "o4" }, await Objects(new() { PublishStartDateFrom = day.AddDays(-4), PublishStartDateTo = day.AddDays(-3), Sort = "Order" }));
        // End dates are day+10i, so day+40 and day+50 pick o4 and o5.
        Assert.Equal(new[] { "o4", "o5" }, await Objects(new() { PublishEndDateFrom = day.AddDays(40), PublishEndDateTo = day.AddDays(50), Sort = "Order" }));

        // Without a sort, the latest modified come first (then the latest published, the order they were saved in).
        await Service.SaveAsync(app, new[] { relations[1] }, Guid.NewGuid());
        var query = new ObjectRelationQueryModel();
        var page = await Service.GetAllAsync(app, query);
        // GetAllAsync writes its defaults, page size 20 and page 1, back into the query it was
        // given.
        Assert.Equal((20, 1, 5), (query.PageSize, query.CurrentPage, page.TotalRecords));
        Assert.Equal(new[] { "o2", "o5", "o4", "o3", "o1" }, page.Content.Select(x => x.ObjectId));
    }
}
