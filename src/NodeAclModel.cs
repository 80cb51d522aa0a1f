/*
 * Pairs a Guid identifier with an ACLObject, both settable, with an empty constructor.
 */
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeAclModel
    {
        public Guid Id { get; set; }
        public ACLObject ACLObject { get; set; }

        public NodeAclModel()
        {
        }
    }
}
