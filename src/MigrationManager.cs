using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.UserData
{
    /// <summary>
    /// <see cref="AsyncDataMigrationManager"/> to handle migrations for user data items.
    /// </summary>
    public class MigrationManager : AsyncDataMigrationManager
    {
        private const string AggregateValuesField = "values";
        private const string ApplicationField = "application";
        private const string CategoryField = "category";
        private const string IdField = "_id";
        private const string NameField = "name";
        private const string UserField = "user";
        private const string ValueField = "value";

        private const string DisplayNameSetting = "displayName";
        private const string EmailSetting = "email";

        private readonly ITraceLogger _traceLogger;

        private readonly IMongoDatabase _database;
        private readonly IMongoCollection<DataVersionModel> _dataVersionCollection;
        private readonly IMongoCollection<BsonDocument> _userDataItemsCollection;
        private readonly string _userDataItemsCollectionName;

        private readonly IUserServicesFacadeFactory _userServicesFactory;
        private readonly string _whitelistedApiKey;

        private readonly TracePoint _migrationTracePoint;

        /// <summary>
        /// Get the latest data version supported.
        /// </summary>
        public override int LatestVersion
        {
            get
            {
                // This must equal the version returned by the last migration in GetAsyncMigration.
                // Here version 0 migrates to 1.
                return 1;
            }
        }

        /// <summary>
        /// Creates a data migration manager.
        /// </summary>
        public MigrationManager(
            ITraceLogger traceLogger,
            IMongoDatabase database,
            IUserServicesFacadeFactory userServicesFactory,
            string whitelistedApiKey,
            string dataVersionCollectionName,
            string userDataItemsCollectionName)
        {
            _traceLogger = traceLogger;
            _migrationTracePoint = _traceLogger.MakeTracePoint("DatabaseMigration");

            _database = database;

            _whitelistedApiKey = whitelistedApiKey;
            _userServicesFactory = userServicesFactory;

            _userDataItemsCollectionName = userDataItemsCollectionName;
            _dataVersionCollection = _database.GetCollection<DataVersionModel>(dataVersionCollectionName);
            _userDataItemsCollection = _database.GetCollection<BsonDocument>(_userDataItemsCollectionName);
        }

        /// <summary>
        /// Get the current data model version.
        /// </summary>
        /// <returns>SoftwareInstances data model version.</returns>
        protected override int GetCurrentVersion()
        {
            var filter = Builders<DataVersionModel>.Filter.Empty;
            // Versions are appended rather than overwritten, so the current version is the one
            // with the newest timestamp. An empty collection means version 0.
            var latestVersion = _dataVersionCollection.Find(filter).ToEnumerable().OrderByDescending(t => t.Timestamp).FirstOrDefault();
            if (latestVersion == null)
            {
                _traceLogger.Log(_migrationTracePoint, "No data model version found.  Assuming version 0.");
                return 0;
            }
            _traceLogger.Log(_migrationTracePoint, $"Data model version {latestVersion.Version}.");
            return latestVersion.Version;
        }

        /// <summary>
        /// Updates the data model version.
        /// </summary>
        /// <param name="version">Data model version to update to.</param>
        protected override void UpdateVersion(int version)
        {
            _traceLogger.Log(_migrationTracePoint, $"Updating Data model version to {version}.");
            var versionDoc = new DataVersionModel
            {
                Id = ObjectId.GenerateNewId().ToString(),
                Timestamp = DateTime.UtcNow,
                Version = version,
            };

            // This inserts a new record instead of updating one, which keeps earlier versions as
            // history. GetCurrentVersion picks the latest by timestamp.
            _dataVersionCollection.InsertOne(versionDoc);
        }

        /// <summary> 
        /// Get the <see cref="Func{CancellationToken, Task}"/> migration function for the specified data model version.
        /// </summary>
        /// <param name="version">The data model version about to migrate from.</param>
        /// <returns>
        /// Returns <see langword="null"/> if no migration exists for the specified data model version.  
        /// Returns the migration function if the migration for the data model version exists. 
        /// </returns>
        protected override Func<CancellationToken, Task<int>> GetAsyncMigration(int version)
        {
            switch (version)
            {
                case 0:
                    return PerformMigration0Async;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Handles data model version downgrades.
        /// </summary>
        /// <param name="cancellationToken"><see cref="CancellationToken"/>.</param>
        /// <returns>Returns a task.</returns>
        protected override async Task HandleDowngradeAsync(CancellationToken cancellationToken)
        {
            _traceLogger.Log(_migrationTracePoint, $"Handling data model version downgrade to {LatestVersion}.");

            // The user data collection is renamed, not copied. Afterwards no collection exists
            // under the original name, and the version is then marked as LatestVersion.
            await BackupCollectionAsync(_userDataItemsCollectionName, cancellationToken).ConfigureAwait(false);

            UpdateVersion(LatestVersion);
        }

        private async Task BackupCollectionAsync(string collectionName, CancellationToken token)
        {
            _traceLogger.Log(_migrationTracePoint, "Backing up collections.");

            var filter = Builders<BsonDocument>.Filter.Eq(NameField, collectionName);
            var options = new ListCollectionsOptions
            {
                Filter = filter,
            };
            // Only an existing collection is renamed. The backup name embeds the current UTC time,
            // so backups made at different times do not collide.
            if ((await (await _database.ListCollectionsAsync(options, token).ConfigureAwait(false)).AnyAsync(token).ConfigureAwait(false)))
            {
                // The collection exists, save a backup.
                await _database.RenameCollectionAsync(collectionName, $"{collectionName}_backup_{DateTime.UtcNow}", null, token).ConfigureAwait(false);
            }
        }

        private async Task<int> PerformMigration0Async(CancellationToken token)
        {
            var userServices = _userServicesFactory.CreateWithLongWaitAndRetryPolicy();

            // Don't get the api key until we need it.  Also cache it across users.
            var lazyApiKey = new Lazy<Task<string>>(() => GetUsersApiKeyAsync(userServices));

            // Get the display name and email user preference settings.
            var filter = Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq(ApplicationField, "ni-swif"),
                Builders<BsonDocument>.Filter.Eq(CategoryField, "preferences"),
                Builders<BsonDocument>.Filter.In(NameField, new[] { DisplayNameSetting, EmailSetting }));

            // The aggregation is grouped by the user ID and collects the user preferences into an array
            // named "values".
            BsonDocument group = new BsonDocument(IdField, "$" + UserField).Add(
                 AggregateValuesField,
                    new BsonDocument("$push",
                        new BsonDocument(NameField, "$" + NameField).Add(ValueField, "$" + ValueField)));

            // Each group has the user value as its ID and a "values" array of name/value pairs.
            // Users are handled one after another through the cursor.
            await (await _userDataItemsCollection
                .Aggregate()
                .Match(filter)
                .Group(group)
                .ToCursorAsync(token)
                .ConfigureAwait(false))
                .ForEachAsync(u => MigrateUserAsync(userServices, lazyApiKey, u), token)
                .ConfigureAwait(false);

            // This is the version reached after the migration, and it must match LatestVersion.
            return 1;
        }

        private Task<string> GetUsersApiKeyAsync(IUserServicesFacade userServices)
        {
            // We need to make it so this key can only get user information.
            var policy = new AuthPolicy(new[]
            {
                new AuthStatement(
                    new[] { "user:*" },
                    new[] { "*" },
                    "*")
            });

            // The session key is requested with a single policy whose statement is scoped to
            // "user:*".
            return userServices.GetSessionKeyAsync(_whitelistedApiKey, new[] { policy });
        }

        private Task MigrateUserAsync(
            IUserServicesFacade userServices,
            Lazy<Task<string>> lazyApiKey,
            BsonDocument user)
        {
            string niuaId;
            string displayName = null;
            string email = null;
            try
            {
                // AsString throws InvalidCastException for a non-string ID. Items with no user
                // field group under a null ID, so that group is skipped.
                niuaId = user[IdField].AsString;

                foreach (var preference in user[AggregateValuesField].AsBsonArray)
                {
                    var name = preference[NameField].AsString;
                    var settingValue = preference[ValueField];
                    // Non-string values and values that are empty after trimming are ignored. If a
                    // setting appears more than once, the later entry overwrites the earlier one.
                    if (settingValue.IsString)
                    {
                        var value = settingValue.AsString?.Trim();
                        if (!string.IsNullOrEmpty(value))
                        {
                            switch (name)
                            {
                                case DisplayNameSetting:
                                    displayName = value;
                                    break;
                                case EmailSetting:
                                    email = value;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (InvalidCastException)
            {
                // We failed to parse the data set.  Just skip it.
                return Task.CompletedTask;
            }

            // This runs even when neither setting was usable, passing null for the name parts and
            // the email.
            return MigrateUserAsync(userServices, lazyApiKey, niuaId, displayName, email);
        }

        private async Task MigrateUserAsync(
            IUserServicesFacade userServices,
            Lazy<Task<string>> lazyApiKey,
            string niuaId,
            string displayName,
            string email)
        {
            string firstName = null;
            string lastName = null;
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                // Assume the first "token" is the first name and the rest is the last name.
                var index = displayName.IndexOf(' ');
                // The display name is already trimmed, so the first space splits it. For example,
                // "A B C" gives first name "A" and last name "B C". A single word becomes the
                // first name and leaves the last name null.
                if (index > 0)
                {
                    firstName = displayName.Substring(0, index);
                    lastName = displayName.Substring(index + 1).Trim();
                }
                else
                {
                    firstName = displayName;
                }
            }

            // The key is awaited outside the try, so failing to obtain it stops the whole
            // migration instead of skipping one user.
            var apiKey = await lazyApiKey.Value.ConfigureAwait(false);
            try
            {
                // Only SkylineException is logged and skipped. Any other exception propagates and
                // ends the migration.
                await userServices.CreateOrUpdateUserAsync(apiKey, niuaId, firstName, lastName, email).ConfigureAwait(false);
            }
            catch (SkylineException ex)
            {
                // We really don't want the entire migration to fail on a single bad user.
                _traceLogger.Error("User '{0}' not migrated due to error: {1}", niuaId, ex.ToString());
            }
        }
    }
}
