/*
 * Folder ordering for an application is rebuilt in one of two ways: in memory, by loading every
 * folder, reordering it and saving it back, or through a database command. Either way the
 * application's cached entry is removed afterwards so later reads see the new order. The other
 * helpers fill a node's path from its parent, build the cache key, read a property name from a
 * lambda and compile the shared query expression into a predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Galrevan.Cloud.FileManagement.Common.Events;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities.Extensions;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Services;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using LinqKit;
using Microsoft.Data.SqlClient;
using GALREVAN.FileManagementService.ApiController;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Constants;
using GALREVAN.Framework.Dependency;
using GALREVAN.Framework.Utility;
using GALREVAN.Framework.DB.Exceptions;
using GALREVAN.Metadata.Models;

namespace GALREVAN.FileManagementService.Business
{
    public partial class NodeRepository : INodeRepository, IFolderRepository
    {

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task ReorderFolders(Guid applicationId)
        {
            var folders = await ListAllAsync(applicationId);

            // Reordering runs on the full list loaded above, so parents and children are adjusted
            // together before one save.
            folders.ReorderParentsChildren();
            await SaveAsync(applicationId, folders);
            // The cache is cleared only after the save, so a failed save leaves the cached entry
            // in place.
            InvalidCache(applicationId);
        }

        [Obsolete]
        public virtual async Task ReorderFolders2(Guid applicationId,string type)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@ApplicationId", applicationId));
            parameters.Add(new SqlParameter("@Type", type));
            // The timeout is set on the shared context, so it also applies to later commands run
            // through this context.
            _dbContext.Database.SetCommandTimeout(90);
            await _dbContext.ExecuteCommand($"VirtualFoldersReorder2", parameters);
            InvalidCache(applicationId);
        }


        private async Task FillCompletePathInfo(Guid applicationId, NodeEntity exist)
        {
            // A node without a parent gets its path from itself alone; otherwise the parent is
            // loaded first and passed in.
            if (!exist.ParentId.HasValue)
            {
                exist.FillCompletePathInfo();
            }
            else
            {
                var parent = await FindAsync(applicationId, exist.ParentId.Value);
                exist.FillCompletePathInfo(parent);
            }
        }

        public virtual void InvalidCache(Guid applicationId)
        {
            var cacheKey = BuildAllCacheKey(applicationId);
            _cacheService.Remove(cacheKey);
        }

        private string BuildAllCacheKey(Guid applicationId)
        {
            // For example, the prefix followed by "All-" and the application id gives one key per
            // application.
            return CachePrefix + "All-" + applicationId;
        }

        private string GetPropertyName<T>(Expression<Func<T>> propertyLambda)
        {
            // Only a plain member access passes, so () => node.Name returns "Name", and any other
            // body throws.
            if (!(propertyLambda.Body is MemberExpression member))
                throw new ArgumentException(
                    "You must pass a lambda of the form: '() => Class.Property' or '() => object.Property'");
            return member.Member.Name;
        }
        
       
        public static Func<NodeEntity, bool> BuildQuery(Guid applicationId, NodeQueryModel query)
        {
           
            // The expression is built and compiled again on every call.
            return BuildQueryExpression(applicationId, query).Compile();
        }
     
    }
}
