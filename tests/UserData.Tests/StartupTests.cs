/*
 * Runs the service against a database the tests seed and inspect with the MongoDB driver, and
 * checks its start-up behaviour. The tests cover a missing configuration, an unreachable database,
 * a one-time migration of user preferences into user service calls, and a downgrade when the
 * stored data version is newer. A few helpers build preference documents and read back the
 * recorded versions in the order they were written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace UserData.Tests
{
    /// <summary>
    /// The service's start: its checks, and the data migration and downgrade it runs before serving.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void StartFailsWithoutConfigurationOrDatabase()
        {
            // An empty temporary folder gives the service a configuration folder with no
            // UserData.json in it.
            using (var service = new ChildProcess("UserData", Directory.CreateTempSubdirectory("userdata").FullName))
            {
                Assert.NotEqual(0, service.WaitForExit());
                Assert.Contains("User Data configuration missing. Please check UserData.json in the Config directory.", service.Output);
            }

            using (var fixture = new ServiceFixture())
            {
                // A short server selection timeout makes the unreachable database fail fast, so
                // the service exits well within the wait.
                var service = fixture.StartService("mongodb://127.0.0.1:9/?serverSelectionTimeoutMS=500");
                Assert.NotEqual(0, service.WaitForExit());
                Assert.Contains("Invalid database configuration. Please check UserData.json in the Config directory.", service.Output);
            }
        }

        [Fact]
        public void MigrationHandsEachUserToTheUserServiceOnce()
        {
            using (var fixture = new ServiceFixture())
            {
                var database = new MongoClient(fixture.ConnectionString).GetDatabase("niuserdata");
                // Data is inserted before the service starts, so the migration that runs before
                // serving finds it.
                database.GetCollection<BsonDocument>("items").InsertMany(new[]
                {
                    Preference("ada", "displayName", "Ada King Lovelace"),
                    Preference("ada", "email", "ada@example.com"),
                    Preference("grace", "displayName", " Grace "),
                    Preference("grace", "email", "grace@example.com"),
                    Preference("alan", "theme", "dark"),
                });

                fixture.Serve();
                // Lines are sorted because the order in which the service handles users is not
                // asserted. alan has no displayName or email, so no line is expected for alan.
                var lines = Regex.Matches(fixture.Service.Output, "User service: .*").Select(m => m.Value.Trim()).OrderBy(l => l).ToArray();
                Assert.Equal(new[]
                {
                    "User service: created or updated user ada (first name: Ada, last name: King Lovelace, email: ada@example.com)",
                    "User service: created or updated user grace (first name: Grace, last name: , email: grace@example.com)",
                }, lines);
                Assert.Equal(new[] { 1 }, Versions(database));

                // Restarting against the same database must not call the user service again, and
                // the single version record must stay unchanged.
                fixture.Service.Dispose();
                fixture.Serve();
                Assert.DoesNotContain("User service:", fixture.Service.Output);
                Assert.Equal(new[] { 1 }, Versions(database));
            }
        }

        [Fact]
        public void DowngradeBacksUpTheItemsAndRecordsTheLatestVersion()
        {
            using (var fixture = new ServiceFixture())
            {
                var database = new MongoClient(fixture.ConnectionString).GetDatabase("niuserdata");
                // A stored version of 2, newer than the version the migration records, makes the
                // service downgrade before serving.
                database.GetCollection<BsonDocument>("DataVersion").InsertOne(new BsonDocument { { "Timestamp", DateTime.UtcNow }, { "Version", 2 } });
                database.GetCollection<BsonDocument>("items").InsertOne(Preference("ada", "email", "ada@example.com"));

                fixture.Serve();
                var collections = database.ListCollectionNames().ToList();
                Assert.DoesNotContain("items", collections);
                var backup = database.GetCollection<BsonDocument>(Assert.Single(collections, c => c.StartsWith("items_backup_")));
                Assert.Equal("ada@example.com", backup.Find(FilterDefinition<BsonDocument>.Empty).Single()["value"]);
                // After the downgrade, the stored record of 2 is followed by a new record of 1.
                Assert.Equal(new[] { 2, 1 }, Versions(database));
            }
        }

        private static BsonDocument Preference(string user, string name, string value)
        {
            return new BsonDocument { { "user", user }, { "application", "ni-swif" }, { "category", "preferences" }, { "name", name }, { "value", value } };
        }

        private static int[] Versions(IMongoDatabase database)
        {
            // Sorting by Timestamp returns the versions in insertion order; AsInt32 throws if a
            // Version value is not a 32-bit integer.
            return database.GetCollection<BsonDocument>("DataVersion").Find(FilterDefinition<BsonDocument>.Empty)
                .Sort(Builders<BsonDocument>.Sort.Ascending("Timestamp")).ToList().Select(v => v["Version"].AsInt32).ToArray();
        }
    }
}
