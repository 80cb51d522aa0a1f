// Stand-in for the maker's shared library GALREVAN.Framework.DB (connection strings, the database
// switch and the Dapper query helpers, which write T-SQL with values as parameters), written from its
// callers in src/.
using System.Data;
using Dapper;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Framework.DB
{
    public interface IDbConnectionStringResolver
    {
        string GetConnectionString(Guid applicationId);
    }

    public static class DbContextExtensions
    {
        /// <summary>
        /// Points the context at another database; the connection is closed and takes the new string.
        /// A connection disposed by a caller (its string then reads empty) takes the string again.
        /// </summary>
        public static void ChangeDatabaseConnection(this DbContext dbContext, string connectionString)
        {
            var connection = dbContext.Database.GetDbConnection();
            if (string.IsNullOrWhiteSpace(connectionString)
                || (dbContext.Database.GetConnectionString() == connectionString && !string.IsNullOrEmpty(connection.ConnectionString)))
            {
                return;
            }

            if (connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }

            dbContext.Database.SetConnectionString(connectionString);
        }

        public static void OpenConnectionIfNeeded(this IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }
    }
}

namespace GALREVAN.Framework.DB.Extensions
{
    public static class DapperDbContextExtensions
    {
        /// <summary>
        /// "([A] LIKE '%' + @p + '%' OR [B] LIKE '%' + @p + '%')"; when it is not the first condition
        /// it starts with " OR".
        /// </summary>
        public static string BuildContainsQueryString(this string[] fields, string parameterKey, bool isFirstCondition = true)
        {
            var contains = string.Join(" OR ", fields.Select(x => $"[{x}] LIKE '%' + {parameterKey} + '%'"));
            return (isFirstCondition ? " " : " OR ") + $"({contains})";
        }

        /// <summary>"+Name,-Date" as "[Name] ASC, [Date] DESC".</summary>
        public static string BuildOrderBy(string sort)
        {
            if (string.IsNullOrWhiteSpace(sort))
            {
                return "(SELECT NULL)";
            }

            var fields = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.StartsWith('-') ? $"[{x[1..]}] DESC" : $"[{x.TrimStart('+')}] ASC");
            return string.Join(", ", fields);
        }

        public static async Task<IEnumerable<T>> GetListAsync<T>(this IDbConnection connection, string tableName, string sqlSelectColumns,
            string sqlConditions, Dictionary<string, object> conditionParameters, int currentPage, int pageSize, string sort)
        {
            var sql = $"SELECT {sqlSelectColumns} FROM {tableName} WHERE {Where(sqlConditions)} ORDER BY {BuildOrderBy(sort)} " +
                      $"OFFSET {(Math.Max(currentPage, 1) - 1) * pageSize} ROWS FETCH NEXT {pageSize} ROWS ONLY";
            return await connection.QueryAsync<T>(sql, new DynamicParameters(conditionParameters));
        }

        public static async Task<int> GetCountAsync(this IDbConnection connection, string tableName, string sqlConditions, Dictionary<string, object> conditionParameters)
        {
            return await connection.ExecuteScalarAsync<int>($"SELECT COUNT(1) FROM {tableName} WHERE {Where(sqlConditions)}", new DynamicParameters(conditionParameters));
        }

        public static async Task<Pagination<T>> GetPagedAsync<T>(this IDbConnection connection, string tableName, string sqlSelectColumns,
            string sqlConditions, Dictionary<string, object> conditionParameters, int currentPage, int pageSize, string sort)
        {
            var content = await connection.GetListAsync<T>(tableName, sqlSelectColumns, sqlConditions, conditionParameters, currentPage, pageSize, sort);
            var total = await connection.GetCountAsync(tableName, sqlConditions, conditionParameters);
            return new Pagination<T>(content, total, currentPage, pageSize);
        }

        public static Task<IEnumerable<T>> QueryAsync<T>(this IDbConnection connection, string tableName, string sqlSelectColumns,
            string sqlConditions, Dictionary<string, object> conditionParameters = null, string sortExpression = null)
        {
            var sql = $"SELECT {sqlSelectColumns} FROM {tableName} WHERE {Where(sqlConditions)}";
            if (!string.IsNullOrWhiteSpace(sortExpression))
            {
                sql += $" ORDER BY {BuildOrderBy(sortExpression)}";
            }

            return connection.QueryAsync<T>(sql, conditionParameters == null ? null : new DynamicParameters(conditionParameters));
        }

        /// <summary>Deletes the matching rows and returns them as they were.</summary>
        public static async Task<IEnumerable<T>> DeleteAsync<T>(this IDbConnection connection, string tableName, string sqlSelectColumns,
            string sqlConditions, Dictionary<string, object> conditionParameters)
        {
            var deleted = await connection.QueryAsync<T>(tableName, sqlSelectColumns, sqlConditions, conditionParameters);
            await connection.ExecuteAsync($"DELETE FROM {tableName} WHERE {Where(sqlConditions)}", new DynamicParameters(conditionParameters));
            return deleted;
        }

        private static string Where(string sqlConditions) => string.IsNullOrWhiteSpace(sqlConditions) ? "1=1" : sqlConditions;
    }

    public static class QueryableExtensions
    {
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sortExpression) where T : class
        {
            if (!string.IsNullOrWhiteSpace(sortExpression))
            {
                query = GALREVAN.Framework.Common.Extensions.QueryableSortExtensions.ApplySorting(query, sortExpression);
            }

            var total = await query.CountAsync();
            var content = await query.Skip((Math.Max(currentPage, 1) - 1) * pageSize).Take(pageSize).ToListAsync();
            return new Pagination<T>(content, total, currentPage, pageSize);
        }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    using System.Linq.Expressions;

    public static class QueryableSortExtensions
    {
        /// <summary>Orders by a sort string such as "+Name,-CreatedOnDate"; unknown fields are skipped.</summary>
        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, string sortExpression)
        {
            var first = true;
            foreach (var field in sortExpression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var descending = field.StartsWith('-');
                var property = typeof(T).GetProperty(field.TrimStart('+', '-'));
                if (property == null)
                {
                    continue;
                }

                var parameter = Expression.Parameter(typeof(T), "x");
                var selector = Expression.Lambda(Expression.Property(parameter, property), parameter);
                var method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : string.Empty);
                query = (IQueryable<T>)query.Provider.CreateQuery(Expression.Call(typeof(Queryable), method,
                    new[] { typeof(T), property.PropertyType }, query.Expression, Expression.Quote(selector)));
                first = false;
            }

            return query;
        }
    }
}
