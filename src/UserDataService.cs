/*
 * Carries out the item operations on top of MongoHelper while keeping ownership and revisions
 * consistent. Writes either match the user's ID in their filter or check ownership through
 * FindItem first. Every update adds 1 to Revision; updates by ID and updates with an expected
 * revision also filter on the revision they expect, so a concurrent change fails with
 * ExpectedRevisionFailed instead of being overwritten. The batch operations send each entry
 * through ForEachItem, which splits entries into succeeded and failed and gathers the errors into
 * one batch entry. Queries take their filter and sort from UserDataItemQueryBuilder and let
 * MongoHelper count and page the matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages;
using NationalInstruments.Skyline.UserData.Model;

namespace NationalInstruments.Skyline.UserData
{
    /// <summary>
    /// The user data operations. An item belongs to the user who created it; a user sees their own items
    /// and the items of others that are visible to others, and changes and deletes only their own.
    /// </summary>
    public class UserDataService
    {
        private static readonly FilterDefinitionBuilder<UserDataItemModel> Filter = Builders<UserDataItemModel>.Filter;
        private readonly MongoHelper _mongoHelper;

        /// <summary>
        /// The subscribers are only stored and exposed; the operations below use just the Mongo
        /// helper.
        /// </summary>
        internal UserDataService(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, ITraceLogger traceLogger, MongoHelper mongoHelper)
        {
            MessageService = messageService;
            WorkSubscriber = workSubscriber;
            InstanceSubscriber = instanceSubscriber;
            TraceLogger = traceLogger;
            _mongoHelper = mongoHelper;
        }

        public MessageService MessageService { get; }

        public MessageSubscriber WorkSubscriber { get; }

        public MessageSubscriber InstanceSubscriber { get; }

        public ITraceLogger TraceLogger { get; }

        /// <summary>
        /// Creates or updates the user's items keyed by application, category and name. Without an expected revision an
        /// existing item is updated, else one is created; expected revision 0 only creates; a higher one only updates
        /// the item of that revision.
        /// </summary>
        public ErrorEntry CreateOrUpdateUserDataItems(string userId, List<CreateOrUpdateUserDataItem> items, out List<UserDataItemModel> succeeded, out List<CreateOrUpdateUserDataItem> failed)
        {
            // The operation's result is the stored model; on failure the request entry itself goes
            // into the failed list.
            return ForEachItem(items, item => (CreateOrUpdateItem(userId, item, out var model), model), out succeeded, out failed);
        }

        /// <summary>
        /// Updates the user's items by ID, each at its expected revision when one is given.
        /// </summary>
        public ErrorEntry UpdateUserDataItems(string userId, List<UpdateUserDataItem> items, out List<string> succeeded, out List<UpdateUserDataItem> failed)
        {
            return ForEachItem(items, item =>
            {
                // ownOnly is true, so another user's item fails as InvalidId even when it is
                // visible to others.
                var error = FindItem(userId, item.Id, true, out var model);
                if (error == null && item.ExpectedRevision.HasValue && item.ExpectedRevision.Value != model.Revision)
                {
                    error = new Error(UserDataErrorCodes.ExpectedRevisionFailed);
                }

                // The ?? keeps model.Revision from being read when FindItem failed and model is
                // null. Without an expected revision the update still filters on the revision just
                // read, so a change made in between gives ExpectedRevisionFailed.
                return (error ?? UpdateAtRevision(Filter.Eq(i => i.Id, item.Id), model.Revision, item.Value, item.VisibleToOthers, out _), item.Id);
            }, out succeeded, out failed);
        }

        /// <summary>
        /// Deletes the user's items by ID.
        /// </summary>
        public ErrorEntry DeleteUserDataItems(string userId, List<string> ids, out List<string> succeeded, out List<string> failed)
        {
            return ForEachItem(ids, id =>
            {
                var error = _mongoHelper.IsObjectIdValid(id) ? null : new Error(UserDataErrorCodes.InvalidId, id);
                if (error == null)
                {
                    // Matching on the user as well means another user's item is never deleted.
                    error = _mongoHelper.DeleteOne(Filter.Eq(i => i.Id, id) & Filter.Eq(i => i.User, userId), out var result);
                    // Zero deletions, whether the item is missing or belongs to someone else,
                    // report the same InvalidId as a malformed ID.
                    if (error == null && result.DeletedCount == 0)
                    {
                        error = new Error(UserDataErrorCodes.InvalidId, id);
                    }
                }

                return (error, id);
            }, out succeeded, out failed);
        }

        /// <summary>
        /// Gets an item visible to the user by ID.
        /// </summary>
        public Error GetUserDataItem(string userId, string id, out UserDataItemModel item)
        {
            // ownOnly is false: another user's item is returned when it is visible to others.
            return FindItem(userId, id, false, out item);
        }

        /// <summary>
        /// Queries the items visible to the user; the total count is of all the matches, before skip and take.
        /// </summary>
        public Error QueryUserDataItems(string userId, UserDataItemQuery query, int skip, int? take, out IEnumerable<UserDataItemModel> items, out long totalCount)
        {
            // Set first so every early return hands back no items and a count of 0.
            items = Enumerable.Empty<UserDataItemModel>();
            totalCount = 0;

            if (skip < 0)
            {
                return new Error(UserDataErrorCodes.SkipCannotBeNegative);
            }

            // A null take compares as false here and later means no limit.
            if (take < 0)
            {
                return new Error(UserDataErrorCodes.TakeCannotBeNegative);
            }

            var error = UserDataItemQueryBuilder.BuildFilter(userId, query, out var filter);
            if (error != null)
            {
                return error;
            }

            // A null query gives a null SortBy, and so no sort.
            var sort = UserDataItemQueryBuilder.BuildSort(query?.SortBy);
            // Skip and Limit shape only the returned page; the total count covers every match of
            // the filter.
            error = _mongoHelper.Find(filter, out items, out totalCount, find =>
            {
                if (sort != null)
                    find = find.Sort(sort);
                return find.Skip(skip).Limit(take);
            });

            // Mongo treats a limit of 0 as no limit, so a take of 0 would fetch every match; the
            // items are dropped here while totalCount keeps the full count.
            if (take == 0)
            {
                items = Enumerable.Empty<UserDataItemModel>();
            }

            return error;
        }

        /// <summary>
        /// Reports a malformed ID and an item the user may not read with the same InvalidId, so a
        /// hidden item looks like a bad ID; a lookup error from TryGetItemById is passed on
        /// unchanged.
        /// </summary>
        private Error FindItem(string userId, string id, bool ownOnly, out UserDataItemModel item)
        {
            item = null;
            if (!_mongoHelper.IsObjectIdValid(id))
            {
                return new Error(UserDataErrorCodes.InvalidId, id);
            }

            var error = _mongoHelper.TryGetItemById(id, out var model);
            if (error != null)
            {
                return error;
            }

            // Owners always pass; others pass only when ownOnly is false and the item is visible
            // to others.
            if (model.User != userId && (ownOnly || !model.VisibleToOthers))
            {
                return new Error(UserDataErrorCodes.InvalidId, id);
            }

            item = model;
            return null;
        }

        private Error CreateOrUpdateItem(string userId, CreateOrUpdateUserDataItem item, out UserDataItemModel model)
        {
            // Items are keyed by user, application, category and name, so the same name under
            // another user is a separate item.
            var filter = Filter.Eq(i => i.User, userId) & Filter.Eq(i => i.Application, item.Application)
                & Filter.Eq(i => i.Category, item.Category) & Filter.Eq(i => i.Name, item.Name);

            // Upsert path: an existing item is updated, otherwise one is inserted. On insert, $inc
            // on the missing Revision sets it to 1, the same revision that the explicit create at
            // revision 0 gives.
            if (item.ExpectedRevision == null)
            {
                var now = DateTime.UtcNow;
                // CreatedAt is written only on insert, so updates keep the original creation time.
                var update = Update(item.Value, item.VisibleToOthers, now).SetOnInsert(i => i.CreatedAt, now);
                // The insert default for the flag is added only when the request gives none, since
                // Mongo rejects one field in both $set and $setOnInsert; an update without a flag
                // keeps the stored one.
                if (!item.VisibleToOthers.HasValue)
                    update = update.SetOnInsert(i => i.VisibleToOthers, false);
                return _mongoHelper.FindOneAndUpdateUpsert(filter, update, out model);
            }

            // Expected revision 0 means create only: the key is counted first, and an existing
            // item gives EntryAlreadyExists.
            if (item.ExpectedRevision == 0)
            {
                var now = DateTime.UtcNow;
                // A new item gets a fresh ID, revision 1, equal creation and update times, and
                // visibility false when none is given.
                model = new UserDataItemModel(ObjectId.GenerateNewId().ToString(), userId, item.Application, item.Category, item.Name,
                    UserDataItemModel.SerializeToBsonValue(item.Value), item.VisibleToOthers.GetValueOrDefault(), 1, now, now);
                // A counting error is returned first; otherwise the result of the insert.
                return _mongoHelper.Count(filter, out var count)
                    ?? (count > 0 ? new Error(UserDataErrorCodes.EntryAlreadyExists) : _mongoHelper.InsertOne(model));
            }

            // Any other revision only updates: expected 3 matches an item at revision 3 and leaves
            // it at 4.
            return UpdateAtRevision(filter, item.ExpectedRevision.Value, item.Value, item.VisibleToOthers, out model);
        }

        private Error UpdateAtRevision(FilterDefinition<UserDataItemModel> filter, long revision, object value, bool? visibleToOthers, out UserDataItemModel model)
        {
            var error = _mongoHelper.FindOneAndUpdate(filter & Filter.Eq(i => i.Revision, revision), Update(value, visibleToOthers, DateTime.UtcNow), out model);
            // A null model with no error is taken as no match, which covers a missing item and a
            // stale revision alike.
            return error == null && model == null ? new Error(UserDataErrorCodes.ExpectedRevisionFailed) : error;
        }

        private static UpdateDefinition<UserDataItemModel> Update(object value, bool? visibleToOthers, DateTime now)
        {
            // Every update replaces Value, adds 1 to Revision and stamps UpdatedAt; a null
            // visibility leaves the stored flag alone.
            var update = Builders<UserDataItemModel>.Update.Set(i => i.Value, UserDataItemModel.SerializeToBsonValue(value))
                .Inc(i => i.Revision, 1).Set(i => i.UpdatedAt, now);
            return visibleToOthers.HasValue ? update.Set(i => i.VisibleToOthers, visibleToOthers.Value) : update;
        }

        /// <summary>
        /// Runs the operation on each item; any failure gives a OneOrMoreErrorsOccurred error with one inner error an item.
        /// </summary>
        private static ErrorEntry ForEachItem<TItem, TResult>(List<TItem> items, Func<TItem, (Error Error, TResult Result)> operation, out List<TResult> succeeded, out List<TItem> failed)
        {
            // Entries are handled one at a time in order, and errors[k] belongs to failed[k], so
            // the inner errors line up with the failed entries.
            succeeded = new List<TResult>();
            failed = new List<TItem>();
            var errors = new List<Error>();

            foreach (var item in items)
            {
                var (error, result) = operation(item);
                if (error == null)
                {
                    succeeded.Add(result);
                }
                else
                {
                    errors.Add(error);
                    failed.Add(item);
                }
            }

            // Null means every entry succeeded.
            if (!errors.Any())
            {
                return null;
            }

            var batchError = ToErrorEntry(new Error(SkylineErrorCodes.OneOrMoreErrorsOccurred));
            batchError.InnerErrors = errors.Select(ToErrorEntry).ToList();
            return batchError;
        }

        private static ErrorEntry ToErrorEntry(Error error)
        {
            // InnerErrors starts empty, so leaf entries carry an empty list rather than null.
            return new ErrorEntry { Name = error.Code.ToString(), Message = error.Message, Args = error.Args, InnerErrors = new List<ErrorEntry>() };
        }
    }
}
