/*
 * Merges the ACL items of several ACLObjects into one ACLObject under the given object id. It
 * skips null objects and objects without items, then keeps one item per distinct combination of
 * access type, object type, object id and object code.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.Utils
{
    [Obsolete("Use ACLUtils in Core package after updating to 9.0.9 or above.")]
    public static class ACLUtils
    {
        public static ACLObject CombineACLObjects(string objectId, IEnumerable<ACLObject> aclObjects)
        {
            ACLObject aclObject = new ACLObject();
            aclObject.ObjectId = objectId;

            List<ACLItem> aclItems = new List<ACLItem>();
            foreach (var item in aclObjects.Where(x => x != null && x.ACLItems != null && x.ACLItems.Any()))
            {
                aclItems = aclItems.Union(item.ACLItems).ToList();
            }

            // When several items share all four keys, the first one met in input order is kept,
            // and an empty or all-skipped input gives an empty item list.
            aclObject.ACLItems = aclItems.GroupBy(p => new { p.AccessType, p.ObjectType, p.ObjectId, p.ObjectCode }).Select(g => g.First()).ToList();
            return aclObject;
        }
    }
}
