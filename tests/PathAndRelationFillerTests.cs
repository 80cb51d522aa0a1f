/*
 * Tests the extension methods that build a node's slash-joined CompletePath, CompleteName and
 * CompleteCode from a parent or from a list of ancestors. A root starts each chain with its own
 * id, name and code. A child adds its own values to the parent's chains. Also tests the two
 * FillRelationInfo variants, which map in both directions between ObjectId/ObjectType and the
 * typed Related* slots. Both record the object id as a string in RelatedObjectIdList.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Interfaces;

namespace Tests;

public class PathAndRelationFillerTests
{
    /// <summary>
    /// A parent that has only an id and a path, used to show that name and code chains are extended
    /// only from a parent that carries them.
    /// </summary>
    private sealed class PathOnly : ICompletePathEntity
    {
        public Guid Id { get; set; }

        public string CompletePath { get; set; }
    }

    /// <summary>
    /// The order matters: the theory's slotIndex picks the slot at that position.
    /// </summary>
    private static readonly string[] RelatedSlots =
    [
        "RelatedBaseCategory", "RelatedFondId", "RelatedArchiveTypeId", "RelatedRecordCollectionId",
        "RelatedRecordId", "RelatedProjectId", "RelatedTaskId", "RelatedRespartnerId"
    ];

    /// <summary>
    /// Reads one nullable Guid slot by property name, so a single test can cover all eight slots.
    /// </summary>
    private static Guid? Slot(NodeEntity node, string slot) => (Guid?)typeof(NodeEntity).GetProperty(slot).GetValue(node);

    [Fact]
    public void FillCompletePathInfoStartsRootsWithTheirOwnValuesAndAppendsChildrenToTheParentChains()
    {
        // The stale values show that filling a root overwrites all three chains rather than adding
        // to them.
        var root = new NodeEntity { Id = Guid.NewGuid(), Name = "Root", Code = "root", CompletePath = "stale", CompleteName = "stale", CompleteCode = "stale" };
        root.FillCompletePathInfo(null);
        Assert.Equal((root.Id.ToString(), "Root", "root"), (root.CompletePath, root.CompleteName, root.CompleteCode));

        var parent = new NodeEntity { Id = Guid.NewGuid(), Name = "Docs", Code = "docs", CompleteName = "Root/Docs", CompleteCode = "root/docs" };
        // The parent path is upper-cased, yet the child paths expected below are lower case. So
        // the filled path comes out lower-cased.
        parent.CompletePath = $"{root.Id}/{parent.Id}".ToUpperInvariant();
        var child = new NodeEntity { Id = Guid.NewGuid(), Name = "Report", Code = "rep", CompletePath = "stale", CompleteName = "stale" };
        // With no Code, CompleteCode is set to null instead of getting the parent's code chain.
        var uncoded = new NodeEntity { Id = Guid.NewGuid(), Name = "Draft", CompleteCode = "stale" };

        // The array overload fills each node against the same parent.
        new[] { child, uncoded }.FillCompletePathInfo(parent);

        Assert.Equal($"{root.Id}/{parent.Id}/{child.Id}", child.CompletePath);
        Assert.Equal("Root/Docs/Report", child.CompleteName);
        Assert.Equal("root/docs/rep", child.CompleteCode);
        Assert.Equal($"{root.Id}/{parent.Id}/{uncoded.Id}", uncoded.CompletePath);
        Assert.Equal("Root/Docs/Draft", uncoded.CompleteName);
        Assert.Null(uncoded.CompleteCode);

        // A parent that has only a path leaves the name and code chains alone.
        var pathParent = new PathOnly { Id = Guid.NewGuid(), CompletePath = "a/b" };
        var under = new NodeEntity { Id = Guid.NewGuid(), Name = "N", Code = "c", CompleteName = "keep", CompleteCode = "keep" };
        under.FillCompletePathInfo(pathParent);
        Assert.Equal(($"a/b/{under.Id}", "keep", "keep"), (under.CompletePath, under.CompleteName, under.CompleteCode));
    }

    [Fact]
    public void FillCompletePathByAncestorsWalksUpParentIdsUntilAParentIsMissing()
    {
        var grand = new NodeEntity { Id = Guid.NewGuid(), Name = "Root", Code = "root" };
        var parent = new NodeEntity { Id = Guid.NewGuid(), ParentId = grand.Id, Name = "Docs", Code = "docs" };
        var other = new NodeEntity { Id = Guid.NewGuid(), Name = "Other", Code = "other" };
        // Each call makes a fresh node under parent with stale chains, so every case starts the
        // same way.
        NodeFullResponseModel Current() => new() { Id = Guid.NewGuid(), ParentId = parent.Id, Name = "Report", Code = "rep", CompletePath = "stale", CompleteName = "stale" };

        var current = Current();
        // The list is in no particular order. The walk follows ParentId from current to parent to
        // grand, and other is ignored.
        current.FillCompletePathByAncestors([other, grand, parent]);
        Assert.Equal(($"{grand.Id}/{parent.Id}/{current.Id}", "Root/Docs/Report", "root/docs/rep"), (current.CompletePath, current.CompleteName, current.CompleteCode));

        var orphan = Current();
        // The direct parent is missing, so the walk stops at once and the node is treated as a
        // root, even though grand is in the list.
        orphan.FillCompletePathByAncestors([grand, other]);
        Assert.Equal((orphan.Id.ToString(), "Report", "rep"), (orphan.CompletePath, orphan.CompleteName, orphan.CompleteCode));

        var alone = Current();
        // A null ancestor list also makes the node a root.
        alone.FillCompletePathByAncestors(null);
        Assert.Equal((alone.Id.ToString(), "Report", "rep"), (alone.CompletePath, alone.CompleteName, alone.CompleteCode));
    }

    /// <summary>
    /// Each row gives NodeBaseExtensions' type name, then INodeRelationBaseExtensions' name for the
    /// same slot, then that slot's index.
    /// </summary>
    [Theory]
    [InlineData("BaseCategory", "BaseCategory", 0)]
    [InlineData("Fond", "Fond", 1)]
    [InlineData("ArchiveType", "ArchiveType", 2)]
    [InlineData("filenet-record-collection", "RecordCollection", 3)]
    [InlineData("filenet-record", "Record", 4)]
    [InlineData("project-map", "Project", 5)]
    [InlineData("task-map", "Task", 6)]
    [InlineData("Respartner", "Respartner", 7)]
    public void FillRelationInfoMapsObjectTypesToRelatedSlotsBothWays(string nodeBaseType, string nodeRelationType, int slotIndex)
    {
        var slot = RelatedSlots[slotIndex];
        // Both fillers go through the same assertions as delegates, each with its own type name.
        foreach (var (fill, type) in new (Action<INodeRelationBase>, string)[]
        {
            (NodeBaseExtensions.FillRelationInfo, nodeBaseType), (INodeRelationBaseExtensions.FillRelationInfo, nodeRelationType)
        })
        {
            var id = Guid.NewGuid();
            var typed = new NodeEntity { ObjectId = id, ObjectType = type };
            fill(typed);
            Assert.Equal(id, Slot(typed, slot));
            // Exactly one slot is set; the other seven stay null.
            Assert.All(RelatedSlots.Where(x => x != slot), x => Assert.Null(Slot(typed, x)));
            Assert.Equal([id.ToString()], typed.RelatedObjectIdList);
            Assert.Equal(type, typed.ObjectType);

            var bySlot = new NodeEntity();
            typeof(NodeEntity).GetProperty(slot).SetValue(bySlot, id);
            fill(bySlot);
            // In the other direction, a filled slot sets ObjectId and the filler's own type name
            // for that slot.
            Assert.Equal((id, type), (bySlot.ObjectId, bySlot.ObjectType));
            Assert.Equal([id.ToString()], bySlot.RelatedObjectIdList);
        }
    }

    [Fact]
    public void FillRelationInfoKeepsUnknownTypesGivenTypesAndEmptyNodes()
    {
        foreach (var fill in new Action<INodeRelationBase>[] { NodeBaseExtensions.FillRelationInfo, INodeRelationBaseExtensions.FillRelationInfo })
        {
            var id = Guid.NewGuid();
            // Matching is case-sensitive: "Fond" maps to a slot, but "fond" fills none. The id
            // still goes into RelatedObjectIdList.
            var unknown = new NodeEntity { ObjectId = id, ObjectType = "fond" };
            fill(unknown);
            Assert.All(RelatedSlots, x => Assert.Null(Slot(unknown, x)));
            Assert.Equal([id.ToString()], unknown.RelatedObjectIdList);
            Assert.Equal("fond", unknown.ObjectType);

            var fond = Guid.NewGuid();
            // An ObjectType that is already set is kept, while ObjectId is taken from the filled
            // slot.
            var typed = new NodeEntity { ObjectType = "Folder", RelatedFondId = fond };
            fill(typed);
            Assert.Equal((fond, "Folder"), (typed.ObjectId, typed.ObjectType));

            var generic = Guid.NewGuid();
            // The generic RelatedObject1 pair fills both ObjectId and ObjectType.
            var byGeneric = new NodeEntity { RelatedObject1 = generic, RelatedObject1Type = "contract" };
            fill(byGeneric);
            Assert.Equal((generic, "contract"), (byGeneric.ObjectId, byGeneric.ObjectType));

            // A node with nothing set gets an empty RelatedObjectIdList, not null, and ObjectId
            // and ObjectType stay null.
            var empty = new NodeEntity();
            fill(empty);
            Assert.Empty(empty.RelatedObjectIdList);
            Assert.Equal((null, null), (empty.ObjectId, empty.ObjectType));
        }
    }
}
