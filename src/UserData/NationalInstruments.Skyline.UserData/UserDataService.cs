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
            succeeded = new List<UserDataItemModel>();
            failed = new List<CreateOrUpdateUserDataItem>();
            var errors = new List<Error>();

            foreach (var item in items)
            {
                var filter = Filter.Eq(i => i.User, userId) & Filter.Eq(i => i.Application, item.Application)
                    & Filter.Eq(i => i.Category, item.Category) & Filter.Eq(i => i.Name, item.Name);
                var value = UserDataItemModel.SerializeToBsonValue(item.Value);
                var now = DateTime.UtcNow;
                UserDataItemModel model;
                Error error;

                if (item.ExpectedRevision == null)
                {
                    var update = Update(value, item.VisibleToOthers, now).SetOnInsert(i => i.CreatedAt, now);
                    if (!item.VisibleToOthers.HasValue)
                        update = update.SetOnInsert(i => i.VisibleToOthers, false);
                    error = _mongoHelper.FindOneAndUpdateUpsert(filter, update, out model);
                }
                else if (item.ExpectedRevision == 0)
                {
                    model = new UserDataItemModel(ObjectId.GenerateNewId().ToString(), userId, item.Application, item.Category, item.Name,
                        value, item.VisibleToOthers.GetValueOrDefault(), 1, now, now);
                    error = _mongoHelper.Count(filter, out var count)
                        ?? (count > 0 ? new Error(UserDataErrorCodes.EntryAlreadyExists) : _mongoHelper.InsertOne(model));
                }
                else
                {
                    error = _mongoHelper.FindOneAndUpdate(filter & Filter.Eq(i => i.Revision, item.ExpectedRevision.Value),
                        Update(value, item.VisibleToOthers, now), out model);
                    if (error == null && model == null)
                    {
                        error = new Error(UserDataErrorCodes.ExpectedRevisionFailed);
                    }
                }

                if (error == null)
                {
                    succeeded.Add(model);
                }
                else
                {
                    errors.Add(error);
                    failed.Add(item);
                }
            }

            return ToBatchError(errors);
        }

        /// <summary>
        /// Updates the user's items by ID, each at its expected revision when one is given.
        /// </summary>
        public ErrorEntry UpdateUserDataItems(string userId, List<UpdateUserDataItem> items, out List<string> succeeded, out List<UpdateUserDataItem> failed)
        {
            succeeded = new List<string>();
            failed = new List<UpdateUserDataItem>();
            var errors = new List<Error>();

            foreach (var item in items)
            {
                var error = FindItem(userId, item.Id, true, out var model);
                if (error == null && item.ExpectedRevision.HasValue && item.ExpectedRevision.Value != model.Revision)
                {
                    error = new Error(UserDataErrorCodes.ExpectedRevisionFailed);
                }

                if (error == null)
                {
                    var value = UserDataItemModel.SerializeToBsonValue(item.Value);
                    error = _mongoHelper.FindOneAndUpdate(Filter.Eq(i => i.Id, item.Id) & Filter.Eq(i => i.Revision, model.Revision),
                        Update(value, item.VisibleToOthers, DateTime.UtcNow), out var updated);
                    if (error == null && updated == null)
                    {
                        error = new Error(UserDataErrorCodes.ExpectedRevisionFailed);
                    }
                }

                if (error == null)
                {
                    succeeded.Add(item.Id);
                }
                else
                {
                    errors.Add(error);
                    failed.Add(item);
                }
            }

            return ToBatchError(errors);
        }

        /// <summary>
        /// Deletes the user's items by ID.
        /// </summary>
        public ErrorEntry DeleteUserDataItems(string userId, List<string> ids, out List<string> succeeded, out List<string> failed)
        {
            succeeded = new List<string>();
            failed = new List<string>();
            var errors = new List<Error>();

            foreach (var id in ids)
            {
                var error = _mongoHelper.IsObjectIdValid(id) ? null : new Error(UserDataErrorCodes.InvalidId, id);
                if (error == null)
                {
                    error = _mongoHelper.DeleteOne(Filter.Eq(i => i.Id, id) & Filter.Eq(i => i.User, userId), out var result);
                    if (error == null && result.DeletedCount == 0)
                    {
                        error = new Error(UserDataErrorCodes.InvalidId, id);
                    }
                }

                if (error == null)
                {
                    succeeded.Add(id);
                }
                else
                {
                    errors.Add(error);
                    failed.Add(id);
                }
            }

            return ToBatchError(errors);
        }

        /// <summary>
        /// Gets an item visible to the user by ID.
        /// </summary>
        public Error GetUserDataItem(string userId, string id, out UserDataItemModel item)
        {
            return FindItem(userId, id, false, out item);
        }

        /// <summary>
        /// Queries the items visible to the user; the total count is of all the matches, before skip and take.
        /// </summary>
        public Error QueryUserDataItems(string userId, UserDataItemQuery query, int skip, int? take, out IEnumerable<UserDataItemModel> items, out long totalCount)
        {
            items = Enumerable.Empty<UserDataItemModel>();
            totalCount = 0;

            if (skip < 0)
            {
                return new Error(UserDataErrorCodes.SkipCannotBeNegative);
            }

            if (take < 0)
            {
                return new Error(UserDataErrorCodes.TakeCannotBeNegative);
            }

            var error = UserDataItemQueryBuilder.BuildFilter(userId, query, out var filter);
            if (error != null)
            {
                return error;
            }

            var sort = UserDataItemQueryBuilder.BuildSort(query?.SortBy);
            error = _mongoHelper.Find(filter, out items, out totalCount, find =>
            {
                if (sort != null)
                    find = find.Sort(sort);
                return find.Skip(skip).Limit(take);
            });

            if (take == 0)
            {
                items = Enumerable.Empty<UserDataItemModel>();
            }

            return error;
        }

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

            if (model.User != userId && (ownOnly || !model.VisibleToOthers))
            {
                return new Error(UserDataErrorCodes.InvalidId, id);
            }

            item = model;
            return null;
        }

        private static UpdateDefinition<UserDataItemModel> Update(BsonValue value, bool? visibleToOthers, DateTime now)
        {
            var update = Builders<UserDataItemModel>.Update.Set(i => i.Value, value).Inc(i => i.Revision, 1).Set(i => i.UpdatedAt, now);
            return visibleToOthers.HasValue ? update.Set(i => i.VisibleToOthers, visibleToOthers.Value) : update;
        }

        private static ErrorEntry ToErrorEntry(Error error)
        {
            return new ErrorEntry { Name = error.Code.ToString(), Message = error.Message, Args = error.Args, InnerErrors = new List<ErrorEntry>() };
        }

        private static ErrorEntry ToBatchError(List<Error> errors)
        {
            if (!errors.Any())
            {
                return null;
            }

            var batchError = ToErrorEntry(new Error(SkylineErrorCodes.OneOrMoreErrorsOccurred));
            batchError.InnerErrors = errors.Select(ToErrorEntry).ToList();
            return batchError;
        }
    }
}
