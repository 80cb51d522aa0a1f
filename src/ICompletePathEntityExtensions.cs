/*
 * Builds a tree node's stored full path, name and code from its parent's already-built values.
 * FillCompletePathInfo sets the id path and then hands the entity to the name and code fillers
 * when it also carries those values. All three join segments through the same helper. A parent
 * must be filled before its children, because only its stored values are read and its ancestors
 * are not walked.
 */
using GALREVAN.Framework.Entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.FileManagementService.Business
{
    public static class ICompletePathEntityExtensions
    {
         /// <summary>
         /// Every item is given the same parent, so all of them end up as its direct children.
         /// </summary>
         public static void FillCompletePathInfo(this IEnumerable<ICompletePathEntity> currents, ICompletePathEntity parent)
        {
            foreach (var current in currents)
            {
                FillCompletePathInfo(current, parent);
            }
        }
        public static void FillCompletePathInfo(this ICompletePathEntity current, ICompletePathEntity parent)
        {
            // Without a parent the entity is treated as a root: its path is just its own id, and
            // its name and code come from its own values alone.
            if (parent == null)
            {
                if (current != null)
                {
                    current.CompletePath = current.Id.ToString();
                }
                if (current is ICompleteNameEntity)
                {
                    FillCompleteNameInfo((ICompleteNameEntity)current, null);
                }
                if (current is ICompleteCodeEntity)
                {
                    FillCompleteCodeInfo((ICompleteCodeEntity)current, null);
                }
                return;
            }

            // The result is the parent's stored path with this id appended, then lowercased, so
            // parent path "R/A" and id "C" give "r/a/c". Name and code below are only extended
            // when both sides carry them.
            if (current is not null && parent is not null)

                current.CompletePath = ReplaceChildPath(
                   current.CompletePath, current.Id.ToString(),
                   parent.CompletePath, parent.Id.ToString())
                   .ToLower();

            if (current is ICompleteNameEntity && parent is ICompleteNameEntity)
            {
                FillCompleteNameInfo((ICompleteNameEntity)current, (ICompleteNameEntity)parent);
            }

            if (current is ICompleteCodeEntity && parent is ICompleteCodeEntity)
            {
                FillCompleteCodeInfo((ICompleteCodeEntity)current, (ICompleteCodeEntity)parent);
            }
        }

        /// <summary>
        /// A null code stays null with no parent prefix, even under a parent; otherwise parent code
        /// "A/B" and code "C" give "A/B/C", and a null parent code gives just "C".
        /// </summary>
        public static void FillCompleteCodeInfo(this ICompleteCodeEntity current, ICompleteCodeEntity parent)
        {
            if (parent == null || current.Code == null)
            {
                current.CompleteCode = current.Code;
            }
            else
            {
                current.CompleteCode = ReplaceChildPath(
                   current.CompleteCode, current.Code,
                   parent.CompleteCode, parent.Code);
            }
        }

        /// <summary>
        /// Unlike the code, a null name is still joined, and the result is then only the parent's
        /// complete name.
        /// </summary>
        public static void FillCompleteNameInfo(this ICompleteNameEntity current, ICompleteNameEntity parent)
        {
            if (parent == null)
            {
                current.CompleteName = current.Name;
            }
            else
            {
                current.CompleteName = ReplaceChildPath(
                   current.CompleteName, current.Name,
                   parent.CompleteName, parent.Name);
            }
        }

        /// <summary>
        /// The result is the parent chain with the item's value appended. Blank segments are
        /// dropped and a segment that repeats an ancestor's stays, so "a/b" plus "b" gives "a/b/b".
        /// </summary>
        private static string ReplaceChildPath(string currentPath, string currentName, string parentPath, string parentName)
        {
            IEnumerable<string> segments = (parentPath + "/" + currentName).Split("/").Where(x => !string.IsNullOrWhiteSpace(x));
            return string.Join("/", segments);
        }
    }
}
