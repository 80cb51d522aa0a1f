/*
 * Tests how PermissionValidator and RelatedRoleHasViewModifyDeleteSharePermissionValidator grant
 * each action to a RequestUser. They weigh ownership, ACL entries on the node and its ancestors,
 * related role codes, the super-user flag and right codes. Flags runs seven checks in a fixed
 * order, so each case compares one bool array. SetModelPermission writes the same decisions, plus
 * role mapping, onto a response model. Each validator is built with new and needs no setup.
 */
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;

namespace Tests;

public class PermissionValidatorTests
{
    /// <summary>
    /// One fixed id, so entries can name the actor by id and owned models can point at it.
    /// </summary>
    private static readonly Guid ActorId = Guid.NewGuid();

    /// <summary>
    /// Null role or right arrays become empty lists, so the validator is never given null lists.
    /// </summary>
    private static RequestUser Actor(string[] roles = null, string[] rights = null, bool superUser = false) => new()
    {
        UserId = ActorId, UserName = "alice", IsSuperUser = superUser, ListRoles = roles?.ToList() ?? [], ListRights = rights?.ToList() ?? []
    };

    /// <summary>
    /// With no items, ACLObject is null: a node with no entries of its own.
    /// </summary>
    private static NodeEntity Node(params ACLItem[] items) =>
        new() { Id = Guid.NewGuid(), ACLObject = items.Length == 0 ? null : new ACLObject { ACLItems = items.ToList() } };

    /// <summary>
    /// The ACLItem arguments are id, code, entry kind and access type. Id or code can stay null so
    /// each way of matching is tested alone.
    /// </summary>
    private static ACLItem UserEntry(AccessType access, string id = null, string code = null) => new(id, code, ObjectType.User, access);

    private static ACLItem RoleEntry(AccessType access, string id = null, string code = null) => new(id, code, ObjectType.Role, access);

    // view, modify, move, delete, set permission, sharing, change owner
    private static bool[] Flags(PermissionValidator v, NodeEntity node, RequestUser actor, NodeEntity[] ancestors = null) =>
    [
        v.AllowToView(node, actor, ancestors), v.AllowToModify(node, actor, ancestors), v.AllowToMove(node, actor, ancestors),
        v.AllowToDelete(node, actor, ancestors), v.AllowToSetPermission(node, actor, ancestors), v.AllowToSharing(node, actor, ancestors),
        v.AllowToChangeOwner(node, actor)
    ];

    [Fact]
    public void SetModelPermissionGivesTheOwnerEverythingButRoleMappingAndOthersOnlyPublishedView()
    {
        var validator = new PermissionValidator();
        // The actor owns this unpublished model, so it gets every flag except role mapping, which
        // no ownership grants.
        var owned = new NodeFullResponseModel { Id = Guid.NewGuid(), OwnerId = ActorId, IsPublish = false };
        validator.SetModelPermission(owned, Actor(), null);
        Assert.Equal([true, true, true, true, true, true, true, false],
            new[] { owned.AllowToView, owned.AllowToModify, owned.AllowToMove, owned.AllowToDelete, owned.AllowToSetPermission, owned.AllowToSharing, owned.AllowToChangeOwner, owned.AllowToSetRoleMapping });

        // A non-owner can view unless IsPublish is false; null counts as visible. Every other flag
        // stays false.
        foreach (bool? publish in new bool?[] { false, true, null })
        {
            var foreign = new NodeFullResponseModel { Id = Guid.NewGuid(), OwnerId = Guid.NewGuid(), IsPublish = publish };
            validator.SetModelPermission(foreign, Actor(), null);
            Assert.Equal(publish != false, foreign.AllowToView);
            Assert.False(foreign.AllowToModify || foreign.AllowToMove || foreign.AllowToDelete || foreign.AllowToSetPermission
                || foreign.AllowToSharing || foreign.AllowToChangeOwner || foreign.AllowToSetRoleMapping);
        }
    }

    /// <summary>
    /// View grants only viewing. Each *AndInherit type adds its own action. FullControlAndInherit
    /// and Full also grant set-permission and sharing.
    /// </summary>
    [Theory]
    [InlineData(AccessType.View, false, false, false, false)]
    [InlineData(AccessType.ModifyAndInherit, true, false, false, false)]
    [InlineData(AccessType.MoveAndInherit, false, true, false, false)]
    [InlineData(AccessType.DeleteAndInherit, false, false, true, false)]
    [InlineData(AccessType.FullControlAndInherit, true, true, true, true)]
    [InlineData(AccessType.Full, true, true, true, true)]
    public void UserEntryGrantsWhatItsAccessTypeCovers(AccessType access, bool modify, bool move, bool delete, bool manage)
    {
        var node = Node(UserEntry(access, id: ActorId.ToString()));

        // The last flag is always false: no ACL entry grants change owner.
        Assert.Equal([true, modify, move, delete, manage, manage, false], Flags(new PermissionValidator(), node, Actor()));
    }

    [Fact]
    public void EntriesMatchTheActorByUserIdUserNameRoleIdOrRoleCodeOnly()
    {
        var validator = new PermissionValidator();
        var actor = Actor(roles: ["R-ID", "editors"]);

        // A user entry also matches by code against UserName. A role entry matches by id or by
        // code against the actor's ListRoles.
        Assert.True(validator.AllowToModify(Node(UserEntry(AccessType.ModifyAndInherit, code: "alice")), actor, null));
        Assert.True(validator.AllowToModify(Node(RoleEntry(AccessType.ModifyAndInherit, id: "R-ID")), actor, null));
        Assert.True(validator.AllowToModify(Node(RoleEntry(AccessType.ModifyAndInherit, code: "editors")), actor, null));

        Assert.False(validator.AllowToModify(Node(UserEntry(AccessType.ModifyAndInherit, Guid.NewGuid().ToString(), "bob")), actor, null));
        Assert.False(validator.AllowToModify(Node(RoleEntry(AccessType.ModifyAndInherit, "R-OTHER", "others")), actor, null));
        // The kind of entry must match as well: a role entry named like the user, a user entry named like a role.
        Assert.False(validator.AllowToModify(Node(RoleEntry(AccessType.ModifyAndInherit, ActorId.ToString(), "alice")), actor, null));
        Assert.False(validator.AllowToModify(Node(UserEntry(AccessType.ModifyAndInherit, "R-ID", "editors")), actor, null));
        // A non-owned node with no entries and no ancestors cannot even be viewed.
        Assert.False(validator.AllowToView(Node(), actor, null));
    }

    [Fact]
    public void ViewAloneInheritsAncestorEntriesAndRelatedRoles()
    {
        var validator = new PermissionValidator();
        var actor = Actor(roles: ["R1"]);
        // The ancestor gives the actor modify rights. The node's own entry names someone else.
        var grantingAncestor = Node(UserEntry(AccessType.ModifyAndInherit, id: ActorId.ToString()));
        var ownAcl = Node(UserEntry(AccessType.View, id: Guid.NewGuid().ToString()));

        // Only viewing is inherited from the ancestor; modify is not.
        Assert.Equal([true, false, false, false, false, false, false], Flags(validator, ownAcl, actor, [grantingAncestor]));
        // An ancestor entry for another user grants nothing.
        Assert.False(validator.AllowToView(ownAcl, actor, [Node(UserEntry(AccessType.View, id: Guid.NewGuid().ToString()))]));
        // An item with no entries of its own is judged by those of its ancestors.
        Assert.True(validator.AllowToView(Node(), actor, [grantingAncestor]));

        var related = Node();
        // A related role code that matches one of the actor's roles grants viewing only.
        related.RelatedRoleCodeObjects = ["R1"];
        Assert.Equal([true, false, false, false, false, false, false], Flags(validator, related, actor));

        var roleAncestor = Node();
        roleAncestor.RelatedRoleCodeObjects = ["R0", "R1"];
        // Any ancestor carrying the role is enough, even after one that has none.
        Assert.Equal([true, false, false, false, false, false, false], Flags(validator, Node(), actor, [Node(), roleAncestor]));
        Assert.False(validator.AllowToView(Node(), Actor(roles: ["R2"]), [roleAncestor]));
    }

    [Fact]
    public void SuperUserAndRightsGrantTheirOwnChecks()
    {
        var validator = new PermissionValidator();
        var super = Actor(superUser: true);
        // A super user gets all seven checks even on a node with no entries.
        Assert.All(Flags(validator, Node(), super), Assert.True);
        Assert.True(validator.AllowToSetRoleMapping(super));
        Assert.True(validator.HasChangeOwnerPermission(super));

        // 61477 (F025): change owner, which implies set permission and everything below it.
        var changeOwner = Actor(rights: ["F025"]);
        Assert.True(validator.HasChangeOwnerPermission(changeOwner));
        // All seven pass on a node with no entries at all.
        Assert.Equal([true, true, true, true, true, true, true], Flags(validator, Node(), changeOwner));
        Assert.False(validator.AllowToSetRoleMapping(changeOwner));

        // 61481 (F029): role mapping only.
        var roleMapping = Actor(rights: ["F029"]);
        Assert.True(validator.AllowToSetRoleMapping(roleMapping));
        // This right grants none of the seven node checks.
        Assert.All(Flags(validator, Node(), roleMapping), Assert.False);

        // 61480 (F028), the set-permission right, still needs a full-control entry for the actor.
        Assert.False(validator.AllowToSetPermission(Node(UserEntry(AccessType.View, id: ActorId.ToString())), Actor(rights: ["F028"]), null));
    }

    [Fact]
    public void RelatedRoleValidatorGrantsEntityRolesManagementAndAncestorRolesViewModifyShare()
    {
        // The derived validator adds grants through related roles on top of the basic rules.
        var validator = new RelatedRoleHasViewModifyDeleteSharePermissionValidator();
        var actor = Actor(roles: ["R1"]);

        var related = Node();
        related.RelatedRoleCodeObjects = ["R1"];
        // A role on the node itself grants everything but change owner.
        Assert.Equal([true, true, true, true, true, true, false], Flags(validator, related, actor));

        var ancestor = Node();
        ancestor.RelatedRoleCodeObjects = ["R1"];
        // The same role on an ancestor grants only view, modify and sharing.
        Assert.Equal([true, true, false, false, false, true, false], Flags(validator, Node(), actor, [ancestor]));

        // With no matching role, the node's and the ancestor's role codes grant nothing.
        Assert.All(Flags(validator, related, Actor(roles: ["R2"]), [ancestor]), Assert.False);
        // Without a related role it keeps the basic rules.
        Assert.Equal([true, false, false, true, false, false, false],
            Flags(validator, Node(UserEntry(AccessType.DeleteAndInherit, id: ActorId.ToString())), Actor()));
    }
}
