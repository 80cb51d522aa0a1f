/*
 * Reads and writes one NodeUserEntity row per user and application with raw SQL run through Dapper
 * on the connection of the EF Core context. Both methods first call ChangeDatabase with the
 * application id, then query the table that the EF Core model maps to NodeUserEntity. SaveAsync
 * reads before it writes, choosing UPDATE when a row exists and INSERT otherwise.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;

using GALREVAN.Framework.DB;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using System.Data.Common;

namespace GALREVAN.FileManagementService.Business.UserNode
{
    public class UserNodeRepository : FileMngBaseRepository<NodeUserEntity>, IUserNodeRepository
    {

        private string TableNameUserNodeRepository
        {
            get
            {
                // The table name comes from the EF Core model metadata, so the raw SQL follows the
                // entity's mapping rather than a hard-coded name.
                return qc.Model.FindEntityType(typeof(NodeUserEntity)).GetTableName();
            }
        }
        public UserNodeRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConectionStringResolver) : base(dbContext, dbConectionStringResolver)
        {
        }

        public async Task<NodeUserEntity> FindAsync(Guid applicationId, Guid userId)
        {
            // Runs before the connection is taken, so the query uses whatever database
            // ChangeDatabase selects for this application.
            ChangeDatabase(applicationId);

            var conn = qc.Database.GetDbConnection();
            var parameter = new Dictionary<string, object>();
            parameter.TryAdd("@applicationId", applicationId);
            parameter.TryAdd("@userId", userId);
            var query = $"SELECT [UserId],[RootNodeIds],[ApplicationId] FROM [{TableNameUserNodeRepository}] WHERE [UserId] = @userId AND [ApplicationId] = @applicationId";
            // Yields null when no row matches both the user and the application.
            return await conn.QueryFirstOrDefaultAsync<NodeUserEntity>(query, parameter);
        }

        public async Task<NodeUserEntity> SaveAsync(Guid applicationId, NodeUserEntity nodeUserEntity)
        {
            ChangeDatabase(applicationId);

            var conn = qc.Database.GetDbConnection();
            var parameter = new Dictionary<string, object>();
            parameter.TryAdd("@applicationId", applicationId);
            parameter.TryAdd("@userId", nodeUserEntity.UserId);
            var query = $"SELECT [UserId],[RootNodeIds],[ApplicationId] FROM [{TableNameUserNodeRepository}] WHERE [UserId] = @userId AND [ApplicationId] = @applicationId";
            // This lookup decides between UPDATE and INSERT, so a user gets at most one row per
            // application through this method.
            var existingEntity = await conn.QueryFirstOrDefaultAsync< NodeUserEntity>(query, parameter);
            if (existingEntity != null)
            {
                query = $"UPDATE [{TableNameUserNodeRepository}] SET [{nameof(NodeUserEntity.RootNodeIds)}] = @rootNodeIds " +
                    $"WHERE [UserId] = @userId AND [ApplicationId] = @applicationId";
                // The @rootNodeIds parameter is added only in the write branches because the
                // existence check does not use it.
                parameter.TryAdd("@rootNodeIds", nodeUserEntity.RootNodeIds);
                await conn.ExecuteScalarAsync(query, parameter);
            }
            else
            {
                // Values are given by position, so the table's columns must be in the order
                // UserId, RootNodeIds, ApplicationId.
                query = $"INSERT INTO [{TableNameUserNodeRepository}] VALUES(@userId,@rootNodeIds,@applicationId)";
                parameter.TryAdd("@rootNodeIds", nodeUserEntity.RootNodeIds);
                await conn.ExecuteScalarAsync(query, parameter);
            }

            // Returns the entity that was passed in, not a re-read of the stored row.
            return nodeUserEntity;
        }
    }
}
