// Stand-in for NI's Skyline platform library NationalInstruments.Skyline.SkylineUtilities, written for running the User Data service.
using System;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public abstract class AsyncDataMigrationManager
    {
        public abstract int LatestVersion { get; }

        public async Task MigrateAsync(CancellationToken cancellationToken = default)
        {
            var current = GetCurrentVersion();
            if (current > LatestVersion)
            {
                await HandleDowngradeAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            while (current < LatestVersion)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var migration = GetAsyncMigration(current);
                if (migration == null)
                {
                    throw new InvalidOperationException($"There is no data migration from version {current}.");
                }

                var next = await migration(cancellationToken).ConfigureAwait(false);
                if (next <= current)
                {
                    throw new InvalidOperationException($"The data migration from version {current} did not move to a later version.");
                }

                current = next;
                UpdateVersion(current);
            }
        }

        protected abstract int GetCurrentVersion();

        protected abstract void UpdateVersion(int version);

        protected abstract Func<CancellationToken, Task<int>> GetAsyncMigration(int version);

        protected abstract Task HandleDowngradeAsync(CancellationToken cancellationToken);
    }

    public class DataVersionModel
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        public DateTime Timestamp { get; set; }

        public int Version { get; set; }
    }

    public static class MongoDatabaseExtensions
    {
        public static void TestConnection(this IMongoDatabase database, string collectionName)
        {
            database.GetCollection<BsonDocument>(collectionName).Find(FilterDefinition<BsonDocument>.Empty).Limit(1).FirstOrDefault();
        }
    }
}
