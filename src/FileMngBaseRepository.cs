/*
 * Builds raw SQL filter and search clauses with numbered named parameters, and hands out database
 * connections chosen per application id. The Entity Framework context is both the unit of work
 * and, once its connection has been switched to the application's database, the source of a shared
 * connection. A separate SqlConnection can also be created. The query builders write into a
 * dictionary the caller supplies, and the returned clause is only valid when bound with those
 * parameters.
 */
using Dapper;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.DB.SeedWork;
using GALREVAN.Framework.Entities;
using System.Data;
using System.Linq.Expressions;

namespace GALREVAN.FileManagementService.Business;

public class FileMngBaseRepository<T> : IRepository<T> where T : IAggregateRoot
{
    /// <summary>
    /// The repository exposes its own context as the unit of work, so saves go through the same
    /// context it queries.
    /// </summary>
    public IUnitOfWork UnitOfWork => qc;

    protected readonly FileMngDataContext qc;
    protected readonly IDbConnectionStringResolver _dbConnectionStringResolver;

    public FileMngBaseRepository(FileMngDataContext dbContext,
        IDbConnectionStringResolver dbConnectionStringResolver)
    {
        this.qc = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        this._dbConnectionStringResolver = dbConnectionStringResolver;
    }

    /// <summary>
    /// Table names come from the EF model mapping, so raw SQL follows the configured names. The
    /// lookup is repeated on every access.
    /// </summary>
    protected string NodeEntityTableName => qc.Model.FindEntityType(typeof(NodeEntity)).GetTableName();
    protected string MetadataEntityTableName => qc.Model.FindEntityType(typeof(MetadataEntity)).GetTableName();
    protected string AclItemEntityTableName => qc.Model.FindEntityType(typeof(ACLItemEntity)).GetTableName();

    protected virtual IDbConnection GetConnection(Guid applicationId)
    {
        // This must run before GetDbConnection so the returned connection targets this
        // application's database. The connection belongs to the context and is opened only if it
        // is not already open.
        ChangeDatabase(applicationId);
        var connection = qc.Database.GetDbConnection();
        connection.OpenConnectionIfNeeded();
        return connection;
    }

    protected virtual void ChangeDatabase(Guid applicationId)
    {
        var connectionString = _dbConnectionStringResolver.GetConnectionString(applicationId);
        qc.ChangeDatabaseConnection(connectionString);
    }

    /// <summary>
    /// Returns a new, unopened connection that is independent of the context, so the caller opens
    /// and disposes it.
    /// </summary>
    protected virtual Microsoft.Data.SqlClient.SqlConnection GetSqlConnection(Guid applicationId)
    {
        var connectionString = _dbConnectionStringResolver.GetConnectionString(applicationId);
        return new Microsoft.Data.SqlClient.SqlConnection(connectionString);
    }

    protected virtual string BuildSortExpression (PaginationRequest queryModel)
    {
        string sortBy;
        // A null, empty or whitespace Sort falls back to "-Name"; any other input goes through the
        // framework formatter.
        if (string.IsNullOrWhiteSpace(queryModel.Sort))
        {
            sortBy = "-Name";
        }
        else
        {
            sortBy = Framework.Business.QueryUtils.FormatSortInput(queryModel.Sort);            
        }
        return sortBy;
    }

    protected virtual string BuildQueryExpression(IEnumerable<Guid> applicationIds, PaginationRequest query, Dictionary<string, object> conditionParameters)
    {
        // Every condition starts from rows that are not deleted, and each later filter is joined
        // with AND.
        var condition = "[IsDeleted]=0 ";

        if (applicationIds != null && applicationIds.Any())
        {
            // TryAdd keeps any value already stored under this key. Dapper expands the enumerable
            // parameter into the IN list.
            conditionParameters.TryAdd("@ApplicationIds", applicationIds);
            condition += " AND [ApplicationId] IN @ApplicationIds ";
        }

        if (query.ListId != null && query.ListId.Any())
        {
            // Each id gets its own parameter. For two ids the loop builds ",@ListId0,@ListId1",
            // and Substring drops the leading comma to give IN (@ListId0,@ListId1).
            var idParameter = string.Empty;
            for (int i = 0; i < query.ListId.Count(); i++)
            {
                idParameter += $",@ListId{i}";
                conditionParameters.TryAdd($"@ListId{i}", query.ListId.ElementAt(i));
            }
            condition += $" AND ([{nameof(AggregateRoot.Id)}] IN ({idParameter.Substring(1, idParameter.Length - 1)})) ";
        }

        if (query.Id.HasValue)
        {
            condition += " AND [Id]=@Id ";
            conditionParameters.TryAdd("@Id", query.Id.Value);
        }

        // The full-text search and the list search each become their own parenthesised OR group,
        // which is then ANDed onto the condition.
        if (!string.IsNullOrEmpty(query.FullTextSearch))
        {
            var fullTextSearchCondition = BuildSearchExpression(new List<string> { query.FullTextSearch }, conditionParameters);
            condition += " AND (" + fullTextSearchCondition + ")";
        }

        if (query.ListTextSearch != null && query.ListTextSearch.Any())
        {
            var textSearchCondition = BuildSearchExpression(query.ListTextSearch, conditionParameters);
            condition = condition + " AND (" + textSearchCondition + ")";
        }

        return condition;
    }

    protected virtual string BuildSearchExpression(IEnumerable<string> keywords, Dictionary<string, object> conditionParameters)
    {
        // Each keyword is matched against the five metadata columns, and the keyword groups are
        // joined with OR. At least one keyword is required, because Substring(3) strips the
        // leading " OR"; the callers here pass only non-empty lists.
        var condition = string.Empty;
        var searchableFields = new string[] {
            nameof(MetadataEntity.Code),
            nameof(MetadataEntity.Name),
            nameof(MetadataEntity.Description),
            nameof(MetadataEntity.MetadataJson),
            nameof(MetadataEntity.MetadataContentJson)
        };
        for (int i = 0; i < keywords.Count(); i++)
        {
            // Keys are numbered by the parameters already held, so the full-text search and the
            // list search each bind their own keywords.
            var parameterKey = $"@ListTextSearch{conditionParameters.Count}";
            // For example, with three parameters already held, two keywords bind @ListTextSearch3
            // and then @ListTextSearch4.
            condition = condition + " OR" + searchableFields.BuildContainsQueryString(parameterKey);
            conditionParameters.TryAdd(parameterKey, keywords.ElementAt(i));
        }
        condition = condition.Substring(3, condition.Length - 3);

        return condition;
    }
}
