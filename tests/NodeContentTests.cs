/*
 * Tests for the node content service, which stores paragraphs with a content type under a node id.
 * The node ids here are fresh guids and are never saved as nodes, so paragraphs are exercised
 * without any node tree. Each test uses its own application id, so counts and lists see only that
 * test's rows. The tests cover adding, finding, filtering, ordering, paging, full-text search,
 * upsert by id and deletion.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;

namespace Tests;

[Collection(nameof(ServicesFixture))]
public class NodeContentTests
{
    private readonly ServicesFixture _fixture;
    /// <summary>
    /// A single actor is shared by the tests. Its UserId is expected back as CreatedByUserId.
    /// </summary>
    private readonly RequestUser _actor = new() { UserId = Guid.NewGuid(), UserName = "editor" };

    public NodeContentTests(ServicesFixture fixture)
    {
        _fixture = fixture;
    }

    private INodeContentService Service => _fixture.Get<INodeContentService>();

    /// <summary>
    /// ContentType defaults to null, which the search and paging tests rely on.
    /// </summary>
    private static NodeContentEntity Paragraph(string text, string contentType = null) => new() { ParagraphContent = text, ContentType = contentType };

    [Fact]
    public async Task ContentsAreAddedListedCountedFoundAndDeleted()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        var single = await Service.AddAsync(app, node, Paragraph("intro", "text"), _actor);
        var added = (await Service.AddAsync(app, node, new[] { Paragraph("body", "text"), Paragraph("note", "html") }, _actor)).ToList();
        // A paragraph under another node checks that node-scoped calls leave it out, while
        // app-wide counts include it.
        await Service.AddAsync(app, Guid.NewGuid(), Paragraph("elsewhere", "text"), _actor);

        var found = await Service.FindAsync(app, node, single.Id);
        Assert.Equal(("intro", "text", node, _actor.UserId), (found.ParagraphContent, found.ContentType, found.NodeId, found.CreatedByUserId));
        // FindAsync is scoped by node: the right id under the wrong node gives null.
        Assert.Null(await Service.FindAsync(app, Guid.NewGuid(), single.Id));

        // With no sort given, paragraphs come back by content, descending: note, intro, body.
        Assert.Equal(new[] { "note", "intro", "body" }, (await Service.ListByNodeAsync(app, node)).Select(x => x.ParagraphContent));
        Assert.Equal(new[] { "intro", "body" }, (await Service.ListByNodeAsync(app, node, "text")).Select(x => x.ParagraphContent));
        // The count is app-wide: intro, body and elsewhere are the three "text" rows.
        Assert.Equal(3, await Service.GetCountAsync(app, new NodeContentQueryModel { ContentType = "text" }));
        // Ascending content order over the whole app is body, elsewhere, intro, note. A page size
        // of 2 keeps the first two.
        Assert.Equal(new[] { "body", "elsewhere" }, (await Service.ListAllAsync(app, new NodeContentQueryModel { Sort = "ParagraphContent", PageSize = 2 })).Select(x => x.ParagraphContent));

        // "+ParagraphContent" is also ascending. The node's three rows body, intro, note make 2
        // pages of 2, and page 2 holds only "note".
        var page = await Service.GetAllAsync(app, new NodeContentQueryModel { NodeId = node, Sort = "+ParagraphContent", PageSize = 2, CurrentPage = 2 });
        Assert.Equal((3, 2, "note"), (page.TotalRecords, page.TotalPages, page.Content.Single().ParagraphContent));

        // added[1] is "note". The deleted rows are sorted before comparing because their return
        // order is not asserted.
        var deleted = await Service.DeleteAsync(app, node, new[] { single.Id, added[1].Id });
        Assert.Equal(new[] { "intro", "note" }, deleted.Select(x => x.ParagraphContent).OrderBy(x => x));
        Assert.Equal(new[] { "body" }, (await Service.ListByNodeAsync(app, node)).Select(x => x.ParagraphContent));
    }

    [Fact]
    public async Task SaveInsertsANewIdAndUpdatesAnExistingOne()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        var first = Paragraph("draft", "text");
        var second = Paragraph("other", "text");
        // The entities carry no Id, yet the next line reads first.Id, so SaveAsync must write the
        // assigned Id back onto the passed entity.
        await Service.SaveAsync(app, node, new[] { first, second }, _actor);
        Assert.Equal("draft", (await Service.FindAsync(app, node, first.Id)).ParagraphContent);

        var editor = new RequestUser { UserId = Guid.NewGuid() };
        // A new entity with an existing Id, saved by a different user, updates that row.
        await Service.SaveAsync(app, node, new[] { new NodeContentEntity { Id = first.Id, ParagraphContent = "final", ContentType = "html" } }, editor);

        var updated = await Service.FindAsync(app, node, first.Id);
        // The update takes the new content and type, and records the editor as
        // LastModifiedByUserId.
        Assert.Equal(("final", "html", editor.UserId), (updated.ParagraphContent, updated.ContentType, updated.LastModifiedByUserId));
        // Still two rows, so the update inserted nothing.
        Assert.Equal(2, await Service.GetCountAsync(app, new NodeContentQueryModel { NodeId = node }));
        Assert.Equal("other", (await Service.FindAsync(app, node, second.Id)).ParagraphContent);
    }

    [Fact]
    public async Task SearchFindsTheParagraphsThatHoldTheText()
    {
        var app = Guid.NewGuid();
        await Service.AddAsync(app, Guid.NewGuid(), new[] { Paragraph("the quick fox"), Paragraph("a lazy dog"), Paragraph("a bird") }, _actor);

        Assert.Equal(new[] { "the quick fox" }, (await Service.ListAllAsync(app, new NodeContentQueryModel { FullTextSearch = "fox" })).Select(x => x.ParagraphContent));
        // "a" matches "a lazy dog" and "a bird". Of the list words, only "dog" appears there, in
        // "a lazy dog". No paragraph holds both list words, so any one of them is enough. A count
        // of 1 shows the text and the list filters must both hold.
        Assert.Equal(1, await Service.GetCountAsync(app, new NodeContentQueryModel { FullTextSearch = "a", ListTextSearch = new[] { "dog", "fox" } }));
    }

    [Fact]
    public async Task ListsTakePageOneOfTwentyByParagraphDescending()
    {
        var app = Guid.NewGuid();
        var node = Guid.NewGuid();
        // Twenty-one paragraphs p00 to p20, one more than a default page holds.
        await Service.AddAsync(app, node, Enumerable.Range(0, 21).Select(i => Paragraph($"p{i:00}")).ToList(), _actor);

        var query = new NodeContentQueryModel();
        var page = await Service.GetAllAsync(app, query);

        // GetAllAsync writes its defaults back into the query: page size 20, page 1.
        Assert.Equal((20, 1), (query.PageSize, query.CurrentPage));
        Assert.Equal((21, 20, 2), (page.TotalRecords, page.PageSize, page.TotalPages));
        // In descending order page 1 runs p20 to p01, and p00 falls to page 2.
        Assert.Equal(Enumerable.Range(1, 20).Select(i => $"p{i:00}").Reverse(), page.Content.Select(x => x.ParagraphContent));
    }
}
