/*
 * Starts the User Data service in a fixed order: read the JSON settings, open the Mongo database,
 * check the connection, migrate stored data, then serve HTTP until the process is told to stop.
 * The connection check comes first, so a wrong connection string ends the process with exit code 1
 * before migration touches the database. Migration finishes before any request is served. Main
 * then blocks on one event that SIGINT or SIGTERM sets, shuts the handler down and returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.UserData.Model;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.UserData
{
    /// <summary>
    /// Settings read from Config/UserData.json.
    /// </summary>
    internal class UserDataConfiguration
    {
        public string ConnectionString { get; set; }

        public string Database { get; set; }

        /// <summary>
        /// Read here only to be passed to the migration manager.
        /// </summary>
        public string WhitelistedApiKey { get; set; }

        /// <summary>
        /// Used both as the message service's listen prefix and in the startup log line.
        /// </summary>
        public string HttpPrefix { get; set; }

        public Dictionary<string, string> Routes { get; set; }
    }

    internal static class Program
    {
        private const string ServiceName = "UserData";

        /// <summary>
        /// Starts the service: reads the configuration (from the folder given as the first argument, else Config beside
        /// the program), checks the database, migrates its data, and serves the HTTP API until Ctrl+C or SIGTERM.
        /// </summary>
        public static int Main(string[] args)
        {
            var traceLogger = new TraceLogger(ServiceName);
            // With no arguments this is <base directory>/Config/UserData.json; with args[0] =
            // /etc/userdata it is /etc/userdata/UserData.json. Any arguments after the first are
            // ignored.
            var configPath = Path.Combine(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Config"), "UserData.json");
            if (!File.Exists(configPath))
            {
                traceLogger.Error(new Error(UserDataErrorCodes.ConfigurationMissing).Message);
                return 1;
            }

            // Json.NET matches property names case-insensitively by default; settings missing from
            // the file stay null.
            var config = JsonConvert.DeserializeObject<UserDataConfiguration>(File.ReadAllText(configPath));
            var database = new MongoClient(config.ConnectionString).GetDatabase(config.Database);
            var mongoHelper = new MongoHelper(database, traceLogger, database.GetCollection<UserDataItemModel>(MongoHelper.UserDataItemsCollectionName));
            // Null means the database answered; any error ends startup before migrations run.
            var error = mongoHelper.TestMongoConnection();
            if (error != null)
            {
                traceLogger.Error(error.Message);
                return 1;
            }

            var migrationManager = new MigrationManager(traceLogger, database, new UserServicesFacadeFactory(traceLogger), config.WhitelistedApiKey,
                MongoHelper.DataVersionCollectionName, MongoHelper.UserDataItemsCollectionName);
            // Blocks until migration finishes, so no request sees data in an older layout; a
            // failure throws out of Main instead of returning 1.
            migrationManager.MigrateAsync().GetAwaiter().GetResult();

            // The using blocks dispose in reverse order: the handler and signal registrations go
            // first, the event and the message service last.
            using (var messageService = new MessageService(config.HttpPrefix, config.Routes))
            using (var stopped = new ManualResetEventSlim())
            {
                var service = new UserDataService(messageService, messageService.CreateSubscriber(ServiceName + ".Work"),
                    messageService.CreateSubscriber(ServiceName + ".Instance"), traceLogger, mongoHelper);
                Action<PosixSignalContext> stop = context =>
                {
                    // Cancelling the default handling keeps the runtime from ending the process,
                    // so Main can run the shutdown below and return 0.
                    context.Cancel = true;
                    stopped.Set();
                };

                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
                using (var httpHandler = new HttpHandler(service))
                {
                    traceLogger.Log(traceLogger.MakeTracePoint("Startup"), $"User Data service listening on {config.HttpPrefix}");
                    // The main thread parks here while the service runs on other threads.
                    stopped.Wait();
                    httpHandler.Shutdown();
                }
            }

            return 0;
        }
    }
}
