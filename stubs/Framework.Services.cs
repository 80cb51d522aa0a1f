// Stand-in for the maker's shared libraries GALREVAN.Framework.Cache, .Hangfire, .ApiUtils and
// .Configuration (the distributed cache, the queue filter, the request's application, settings),
// written from their callers in src/.
using System.Text.Json;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory);

        Task<T> Get<T>(string key);

        Task Set<T>(string key, T value);

        Task Remove(string key);
    }

    /// <summary>
    /// Keeps values in the process's memory as JSON, so each caller gets its own copy, as from a
    /// distributed cache. A null value is not kept.
    /// </summary>
    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCacheService(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
        {
            if (_memoryCache.TryGetValue(key, out string json))
            {
                return JsonSerializer.Deserialize<T>(json);
            }

            var value = await factory();
            await Set(key, value);
            return value;
        }

        public Task<T> Get<T>(string key)
        {
            return Task.FromResult(_memoryCache.TryGetValue(key, out string json) ? JsonSerializer.Deserialize<T>(json) : default);
        }

        public Task Set<T>(string key, T value)
        {
            if (value != null)
            {
                _memoryCache.Set(key, JsonSerializer.Serialize(value));
            }

            return Task.CompletedTask;
        }

        public Task Remove(string key)
        {
            _memoryCache.Remove(key);
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// A job is not queued while one with the same method and arguments is queued and not yet done.
    /// </summary>
    public class DisableMultipleQueuedItemsFilter : JobFilterAttribute, IClientFilter, IServerFilter
    {
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

        public void OnCreating(CreatingContext context)
        {
            var key = Fingerprint(context.Job);
            using (context.Connection.AcquireDistributedLock(key + ":lock", LockTimeout))
            {
                var entries = context.Connection.GetAllEntriesFromHash(key);
                if (entries != null && entries.ContainsKey("Queued"))
                {
                    context.Canceled = true;
                    return;
                }

                context.Connection.SetRangeInHash(key, new[] { new KeyValuePair<string, string>("Queued", DateTime.UtcNow.ToString("o")) });
            }
        }

        public void OnCreated(CreatedContext context)
        {
        }

        public void OnPerforming(PerformingContext context)
        {
        }

        public void OnPerformed(PerformedContext context)
        {
            var key = Fingerprint(context.BackgroundJob.Job);
            using var transaction = context.Connection.CreateWriteTransaction();
            transaction.RemoveHash(key);
            transaction.Commit();
        }

        private static string Fingerprint(Job job)
        {
            return $"queued-job:{job.Type.FullName}.{job.Method.Name}:{JsonSerializer.Serialize(job.Args)}";
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public static class HttpRequestUtils
    {
        public const string ApplicationIdHeader = "X-ApplicationId";

        /// <summary>The application the request names in its X-ApplicationId header, else Guid.Empty.</summary>
        public static Guid GetApplicationId(HttpRequest request)
        {
            return Guid.TryParse(request?.Headers[ApplicationIdHeader].ToString(), out var applicationId) ? applicationId : Guid.Empty;
        }
    }
}

namespace GALREVAN.Framework.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>The section of that name, bound to T; null when it is absent.</summary>
        public static T GetSetting<T>(this IConfiguration configuration, string sectionName)
        {
            return configuration.GetSection(sectionName).Get<T>();
        }

        /// <summary>The value of a key in an application's own section.</summary>
        public static T GetAppSetting<T>(this IConfiguration configuration, string applicationId, string key)
        {
            return configuration.GetSection(applicationId).GetValue<T>(key);
        }
    }
}
