/*
 * Rejects metadata fields whose names repeat, throwing an exception that carries the caller's
 * message followed by the repeated names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FileManagementService.Business.Validators
{
    public class MetadataValidator : IMetadataValidator
    {
        public int Order { get; set; } = 0;
        public void Validate(IEnumerable<MetaField> metaFields, string message)
        {
            // Grouping uses default string equality, so names differing only in case stay
            // distinct; fields named A, B, A yield one group, A.
            var duplicates = from x in metaFields
                let fieldName = x.FieldName
                group x by fieldName
                into g
                where g.Count() > 1
                select g; 
            if (duplicates.Count() > 0)
            {
                // Names are appended with no separator after the message, so "Dup: " with A and C
                // repeated gives "Dup: A,C".
                message += string.Join(",", duplicates.Select(x => x.Key));
                throw new Exception(message); 
            }
        }
    }
    public interface IMetadataValidator
    {
        int Order { get; set; }
        void Validate(IEnumerable<MetaField> metaFields, string message);
    }
}
