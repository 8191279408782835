/*
 * Wraps one MongoDB collection of UserDataItemModel so that callers get an Error value instead of
 * driver exceptions: a null Error means success, and results come back through out parameters.
 * Most operations pass a delegate to HandleMongoOperation, which runs it and turns timeouts,
 * connection failures, write failures and other Mongo exceptions into logged error codes with a
 * default result. Find and FindAndProject first build an unexecuted query and count all matches,
 * then let the caller reshape the query, for example with paging, before ToList runs it. The two
 * FindOneAndUpdate methods map exceptions in their own catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.UserData.Model;

namespace NationalInstruments.Skyline.UserData
{
    internal class MongoHelper
    {
        /// <summary>
        /// Collection name passed to TestConnection when checking that the database can be reached.
        /// </summary>
        public static string DataVersionCollectionName = "DataVersion";
        public static string UserDataItemsCollectionName = "items";
        private readonly IMongoDatabase _database;
        private readonly ITraceLogger _traceLogger;
        /// <summary>
        /// Every read and write below targets this collection; _database is only used by the
        /// connection test.
        /// </summary>
        private readonly IMongoCollection<UserDataItemModel> _userDataItemsCollection;

        public MongoHelper(IMongoDatabase database, ITraceLogger traceLogger,
            IMongoCollection<UserDataItemModel> userDataItemsCollection)
        {
            _database = database;
            _traceLogger = traceLogger;
            _userDataItemsCollection = userDataItemsCollection;
        }

        public Error TestMongoConnection()
        {
            try
            {
                // Only TimeoutException and MongoException are turned into
                // InvalidDatabaseConfiguration; any other exception thrown here reaches the
                // caller.
                _database.TestConnection(DataVersionCollectionName);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is MongoException)
            {
                _traceLogger.Error($"Unable to connect to Mongo database. Please check UserData.json in the Config directory: {ex.Message}");
                return new Error(UserDataErrorCodes.InvalidDatabaseConfiguration);
            }

            // A null Error means the connection test passed.
            return null;
        }

        public bool IsObjectIdValid(string id)
        {
            // True only for a string that parses as an ObjectId, a 24-digit hex string; the parsed
            // value is discarded.
            return ObjectId.TryParse(id, out var _);
        }

        public Error TryGetItemById(string id, out UserDataItemModel item)
        {
            return TryGetItemById(id, out item, out _);
        }

        public Error TryGetItemById(string id, out UserDataItemModel item, out FilterDefinition<UserDataItemModel> filter)
        {
            // The filter is handed back so the caller can reuse it to update or delete the same
            // item without building it again.
            filter = Builders<UserDataItemModel>.Filter.Where(i => i.Id == id);
            // Find also runs a count query; that count is discarded here.
            var err = Find(filter, out var items, out var _);

            if (err != null)
            {
                item = null;
                return err;
            }

            // Only the first match is kept if more than one document has this id.
            item = items.FirstOrDefault();

            if (item == null)
            {
                // No match is reported as InvalidId carrying the requested id, while item is null.
                return new Error(UserDataErrorCodes.InvalidId, id);
            }

            return null;
        }

        public Error Find(FilterDefinition<UserDataItemModel> filter, out IEnumerable<UserDataItemModel> models, out long totalCount, FluentFindOperation<UserDataItemModel, UserDataItemModel> additionalOps = null)
        {
            // The total is counted before additionalOps is applied, so it ignores paging: with 35
            // matches, a skip of 20 and a limit of 10, totalCount is 35 while models holds 10
            // items.
            var error = GetFindFluentAndCount(filter, out var findFluent, out totalCount);
            if (error != null)
            {
                models = Enumerable.Empty<UserDataItemModel>();
                return error;
            }

            if (additionalOps != null)
            {
                // The delegate returns the reshaped query, and that returned query replaces the
                // original one.
                findFluent = additionalOps.Invoke(findFluent);
            }
            
            // The query runs only at ToList, inside HandleMongoOperation, so server errors during
            // the read are mapped like any other operation.
            return HandleMongoOperation<IEnumerable<UserDataItemModel>>(() => findFluent.ToList(), out models);
        }

        public Error FindAndProject<TProjection>(FilterDefinition<UserDataItemModel> filter, ProjectionDefinition<UserDataItemModel, TProjection> projection, out IEnumerable<TProjection> models, out long totalCount, FluentFindOperation<UserDataItemModel, TProjection> additionalOps = null)
        {
            var error = GetFindFluentAndCount(filter, out var findFluent, out totalCount);
            if (error != null)
            {
                models = Enumerable.Empty<TProjection>();
                return error;
            }

            // The projection is applied before additionalOps, so any sort, skip or limit the
            // caller adds works on the projected query.
            var projectionFindFluent = findFluent.Project<TProjection>(projection);

            if (additionalOps != null)
            {
                projectionFindFluent = additionalOps.Invoke(projectionFindFluent);
            }

            return HandleMongoOperation<IEnumerable<TProjection>>(() => projectionFindFluent.ToList(), out models);
        }

        public Error InsertOne(UserDataItemModel item)
        {
            // The delegate returns null because an insert has no result; the out value is
            // discarded and only the Error matters.
            return HandleMongoOperation<object>(
                () =>
                {
                    _userDataItemsCollection.InsertOne(item);
                    return null;
                },
                out _);
        }

        public Error InsertMany(IEnumerable<UserDataItemModel> items)
        {
            return HandleMongoOperation<object>(
                () =>
                {
                    // Unordered, so the server keeps inserting the remaining documents after one
                    // fails; failures arrive as a bulk-write exception, which HandleMongoOperation
                    // maps to MongoError.
                    var options = new InsertManyOptions
                    {
                        IsOrdered = false
                    };

                    _userDataItemsCollection.InsertMany(items, options);

                    return null;
                },
                out _);
        }

        public Error UpdateOne(FilterDefinition<UserDataItemModel> filter, UpdateDefinition<UserDataItemModel> update, out UpdateResult result)
        {
            // On failure result is null, the default for UpdateResult.
            return HandleMongoOperation(() => _userDataItemsCollection.UpdateOne(filter, update), out result);
        }

        public Error Count(FilterDefinition<UserDataItemModel> filter, out long result)
        {
            return HandleMongoOperation(() => _userDataItemsCollection.CountDocuments(filter), out result);
        }

        public Error Count(FilterDefinition<UserDataItemModel> filter, CountOptions countOptions, out long result)
        {
            // The options let the caller bound the count, for example with a skip or limit, on top
            // of the filter.
            return HandleMongoOperation(() => _userDataItemsCollection.CountDocuments(filter, countOptions), out result);
        }

        public Error FindOneAndUpdate(FilterDefinition<UserDataItemModel> filter,
            UpdateDefinition<UserDataItemModel> update, out UserDataItemModel model)
        {
            // Assigned before the try so the out parameter holds null on every error path.
            model = null;
            try
            {
                // ReturnDocument.After returns the document as it is after the update; model is
                // null if nothing matched.
                var options = new FindOneAndUpdateOptions<UserDataItemModel>
                {
                    ReturnDocument = ReturnDocument.After
                };

                model = _userDataItemsCollection.FindOneAndUpdate(filter, update, options);
            }
            catch (TimeoutException ex)
            {
                _traceLogger.Error($"Connection to Mongo database timed out: {ex.Message}");
                return new Error(UserDataErrorCodes.MongoConnectionTimedOut);
            }
            catch (MongoConnectionException ex)
            {
                _traceLogger.Error($"Mongo connection was interrupted: {ex.Message}");
                return new Error(UserDataErrorCodes.MongoConnectionInterrupted);
            }
            catch (MongoWriteException)
            {
                // Every write exception here becomes InvalidId without logging, whatever its
                // category, whereas HandleMongoOperation only does this for duplicate keys.
                return new Error(UserDataErrorCodes.InvalidId);
            }
            catch (MongoException ex)
            {
                _traceLogger.Error($"A Mongo-related error occurred: {ex.Message}");
                return new Error(UserDataErrorCodes.MongoError);
            }

            return null;
        }

        public Error FindOneAndUpdateUpsert(FilterDefinition<UserDataItemModel> filter,
            UpdateDefinition<UserDataItemModel> update, out UserDataItemModel model)
        {
            model = null;
            try
            {
                // IsUpsert inserts a new document when the filter matches nothing, and with
                // ReturnDocument.After the inserted document is what comes back.
                var options = new FindOneAndUpdateOptions<UserDataItemModel>
                {
                    ReturnDocument = ReturnDocument.After,
                    IsUpsert = true
                };

                model = _userDataItemsCollection.FindOneAndUpdate(filter, update, options);
            }
            catch (TimeoutException ex)
            {
                _traceLogger.Error($"Connection to Mongo database timed out: {ex.Message}");
                return new Error(UserDataErrorCodes.MongoConnectionTimedOut);
            }
            catch (MongoConnectionException ex)
            {
                _traceLogger.Error($"Mongo connection was interrupted: {ex.Message}");
                return new Error(UserDataErrorCodes.MongoConnectionInterrupted);
            }
            catch (MongoWriteException)
            {
                // As in FindOneAndUpdate, any write exception is reported as InvalidId without
                // logging.
                return new Error(UserDataErrorCodes.InvalidId);
            }
            catch (MongoException ex)
            {
                _traceLogger.Error($"A Mongo-related error occurred: {ex.Message}");
                return new Error(UserDataErrorCodes.MongoError);
            }

            return null;
        }

        public Error UpdateMany(FilterDefinition<UserDataItemModel> filter, UpdateDefinition<UserDataItemModel> update,
            out UpdateResult result)
        {
            return HandleMongoOperation(() => _userDataItemsCollection.UpdateMany(filter, update), out result);
        }

        public Error ReplaceOne(FilterDefinition<UserDataItemModel> filter, UserDataItemModel replacement,
            out ReplaceOneResult result, UpdateOptions options = null)
        {
            // With null options the driver defaults apply, so nothing is inserted when the filter
            // matches no document.
            return HandleMongoOperation(() => _userDataItemsCollection.ReplaceOne(filter, replacement, options), out result);
        }
        
        public Error FindOneAndDelete(FilterDefinition<UserDataItemModel> filter, out UserDataItemModel model)
        {
            // model is the deleted document as it was before deletion, or null if nothing matched.
            return HandleMongoOperation(() => _userDataItemsCollection.FindOneAndDelete(filter), out model);
        }

        public Error DeleteOne(FilterDefinition<UserDataItemModel> filter, out DeleteResult result)
        {
            return HandleMongoOperation(() => _userDataItemsCollection.DeleteOne(filter), out result);
        }

        public Error DeleteMany(FilterDefinition<UserDataItemModel> filter, out DeleteResult result)
        {
            return HandleMongoOperation(() => _userDataItemsCollection.DeleteMany(filter), out result);
        }

        /// <summary>
        /// Handles common MongoExceptions occurring with specified action and sets the output to the result of the action.
        /// </summary>
        public Error HandleMongoOperation<T>(MongoOperation<T> action, out T result)
        {
            // The catch order matters: the connection, write and bulk-write exceptions are all
            // MongoExceptions and must be caught before the general MongoException clause, while
            // exceptions of other types propagate with result left unassigned.
            try
            {
                result = action();
                return null;
            }
            catch (TimeoutException ex)
            {
                _traceLogger.Error($"Connection to Mongo database timed out: {ex.Message}");
                result = default(T);
                return new Error(UserDataErrorCodes.MongoConnectionTimedOut);
            }
            catch (MongoConnectionException ex)
            {
                _traceLogger.Error($"Mongo connection was interrupted: {ex.Message}");
                result = default(T);
                return new Error(UserDataErrorCodes.MongoConnectionInterrupted);
            }
            catch (MongoWriteException ex)
            {
                _traceLogger.Error($"A Mongo write failed: {ex.WriteError.Message}");
                result = default(T);

                // A duplicate key, such as inserting an item whose id already exists, is reported
                // as InvalidId; other write failures become MongoError.
                if (ex.WriteError.Category.Equals(ServerErrorCategory.DuplicateKey))
                {
                    return new Error(UserDataErrorCodes.InvalidId);
                }

                return new Error(UserDataErrorCodes.MongoError);
            }
            catch (MongoBulkWriteException ex)
            {
                // Joins the message of each failed document, so two failures log as "first
                // message; second message".
                _traceLogger.Error($"A Mongo bulk-write failed: {string.Join("; ", ex.WriteErrors.Select(e => e.Message))}");
                result = default(T);

                return new Error(UserDataErrorCodes.MongoError);
            }
            catch (MongoException ex)
            {
                _traceLogger.Error($"A Mongo-related error occurred: {ex.Message}");
                result = default(T);
                return new Error(UserDataErrorCodes.MongoError);
            }
        }

        private Error GetFindFluentAndCount(FilterDefinition<UserDataItemModel> filter, out IFindFluent<UserDataItemModel, UserDataItemModel> findFluent, out long totalCount)
        {
            // Find only builds the query here; it runs later when the caller or Find calls ToList.
            var error = HandleMongoOperation(() => _userDataItemsCollection.Find(filter), out findFluent);
            if (error != null)
            {
                totalCount = 0;
                // On failure the query is cleared and the count is zero, so callers get no partial
                // state.
                findFluent = null;
                return error;
            }

            // The count is a separate CountDocuments call with the same filter, and its Error, or
            // null, becomes the method's result; findFluent stays set even if the count fails.
            return Count(filter, out totalCount);
        }
    }
}
