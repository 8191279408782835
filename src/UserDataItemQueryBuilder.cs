/*
 * Translates a user data item query into a Mongo filter and an optional sort. BuildFilter always
 * starts from the visibility filter. It ANDs onto it one $in clause for each criterion list that
 * is present, an equality on the visibility flag when one is given, and one comparison for each
 * value, revision, created-at and updated-at condition. BuildFilter reports bad input as an Error
 * rather than throwing, while BuildSort throws on an unknown sort field. Compare signals an
 * unknown operator by returning null, which BuildFilter turns into an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages;
using NationalInstruments.Skyline.UserData.Extensions;
using NationalInstruments.Skyline.UserData.Model;

namespace NationalInstruments.Skyline.UserData
{
    /// <summary>
    /// Turns a user data item query into a Mongo filter and sort.
    /// </summary>
    public static class UserDataItemQueryBuilder
    {
        private static readonly FilterDefinitionBuilder<UserDataItemModel> Filter = Builders<UserDataItemModel>.Filter;

        /// <summary>
        /// Items the user can see: their own items and the items of others that are visible to others.
        /// </summary>
        public static FilterDefinition<UserDataItemModel> VisibleTo(string userId)
        {
            // For user "a", an item of user "b" matches only when its visibleToOthers flag is
            // true; items of "a" match either way.
            return Filter.Or(Filter.Eq(i => i.User, userId), Filter.Eq(i => i.VisibleToOthers, true));
        }

        /// <summary>
        /// Builds the filter of the items visible to the user that match every criterion of the query.
        /// </summary>
        public static Error BuildFilter(string userId, UserDataItemQuery query, out FilterDefinition<UserDataItemModel> filter)
        {
            // Set before any return, so a null query, and also each error return, leaves the
            // caller with just the visibility filter.
            filter = VisibleTo(userId);
            if (query == null)
            {
                return null;
            }

            var filters = new List<FilterDefinition<UserDataItemModel>> { filter };

            // A null list skips the criterion, while an empty list adds $in with no values, which
            // matches no item.
            if (query.Ids != null)
            {
                // Every ID is parsed first; with ["abc", a valid ID] the error names "abc", the
                // first bad one.
                var invalidIds = query.Ids.Where(id => !ObjectId.TryParse(id, out _)).ToList();
                if (invalidIds.Any())
                {
                    return new Error(UserDataErrorCodes.InvalidId, invalidIds.First());
                }

                filters.Add(Filter.In(i => i.Id, query.Ids));
            }

            if (query.Applications != null)
                filters.Add(Filter.In(i => i.Application, query.Applications));
            if (query.Categories != null)
                filters.Add(Filter.In(i => i.Category, query.Categories));
            if (query.Names != null)
                filters.Add(Filter.In(i => i.Name, query.Names));
            if (query.VisibleToOthers.HasValue)
                filters.Add(Filter.Eq(i => i.VisibleToOthers, query.VisibleToOthers.Value));

            var comparisons = new List<FilterDefinition<UserDataItemModel>>();
            // Comparison values go through the same SerializeToBsonValue that UserDataService uses
            // when writing Value, so they are compared in stored form.
            comparisons.AddRange(query.ValueQuery.OrEmpty().Select(q => Compare(i => i.Value, q.Operation, UserDataItemModel.SerializeToBsonValue(q.ComparisonValue))));
            // Conditions on one field are ANDed: RevisionQuery [GreaterThan 1, LessThan 5] keeps
            // revisions 2 to 4.
            comparisons.AddRange(query.RevisionQuery.OrEmpty().Select(q => Compare(i => i.Revision, q.Operation, q.ComparisonValue)));
            comparisons.AddRange(query.CreatedAtQuery.OrEmpty().Select(q => Compare(i => i.CreatedAt, q.Operation, q.ComparisonValue)));
            comparisons.AddRange(query.UpdatedAtQuery.OrEmpty().Select(q => Compare(i => i.UpdatedAt, q.Operation, q.ComparisonValue)));
            // One unknown operator rejects the whole query, even when every other criterion is
            // valid.
            if (comparisons.Contains(null))
            {
                return new Error(UserDataErrorCodes.InvalidComparisonOperatorError);
            }

            filters.AddRange(comparisons);
            // With no criteria beyond visibility this is an And of that single filter.
            filter = Filter.And(filters);
            return null;
        }

        /// <summary>
        /// Builds the sort of the query's sort definitions, in their order; null when there are none.
        /// </summary>
        public static SortDefinition<UserDataItemModel> BuildSort(List<UserDataItemSortDefinition> sortBy)
        {
            // Entries keep their order, so the first becomes the primary sort key and later ones
            // only break ties.
            var sorts = sortBy.OrEmpty().Select(s => s.OrderByDescending
                ? Builders<UserDataItemModel>.Sort.Descending(ToFieldName(s.Field))
                : Builders<UserDataItemModel>.Sort.Ascending(ToFieldName(s.Field))).ToList();

            // Null rather than an empty sort, so the caller can leave the find unsorted.
            return sorts.Any() ? Builders<UserDataItemModel>.Sort.Combine(sorts) : null;
        }

        /// <summary>
        /// Lets a missing list count as no entries before DropNulls runs over it.
        /// </summary>
        private static IEnumerable<T> OrEmpty<T>(this IEnumerable<T> queries)
        {
            return (queries ?? Enumerable.Empty<T>()).DropNulls();
        }

        /// <summary>
        /// The value's type follows the field's, so revision and date conditions are typed to match
        /// their fields.
        /// </summary>
        private static FilterDefinition<UserDataItemModel> Compare<TField>(Expression<Func<UserDataItemModel, TField>> field, QueryOperation operation, TField value)
        {
            switch (operation)
            {
                case QueryOperation.Equal:
                    return Filter.Eq(field, value);
                case QueryOperation.NotEqual:
                    return Filter.Ne(field, value);
                case QueryOperation.LessThan:
                    return Filter.Lt(field, value);
                case QueryOperation.GreaterThan:
                    return Filter.Gt(field, value);
                case QueryOperation.LessThanOrEqual:
                    return Filter.Lte(field, value);
                case QueryOperation.GreaterThanOrEqual:
                    return Filter.Gte(field, value);
                default:
                    // Null marks an operation outside the six handled above; BuildFilter checks
                    // for it.
                    return null;
            }
        }

        /// <summary>
        /// The names are sent to Mongo as they are, so each must equal the element name the item is
        /// stored under.
        /// </summary>
        private static string ToFieldName(UserDataItemSortField field)
        {
            switch (field)
            {
                case UserDataItemSortField.ID:
                    return "_id";
                case UserDataItemSortField.User:
                    return "user";
                case UserDataItemSortField.Application:
                    return "application";
                case UserDataItemSortField.Category:
                    return "category";
                case UserDataItemSortField.Name:
                    return "name";
                case UserDataItemSortField.VisibleToOthers:
                    return "visibleToOthers";
                case UserDataItemSortField.Revision:
                    return "revision";
                case UserDataItemSortField.CreatedAt:
                    return "createdAt";
                case UserDataItemSortField.UpdatedAt:
                    return "updatedAt";
                default:
                    // An unknown value throws rather than returning an Error, so it escapes
                    // BuildSort to its caller.
                    throw new InvalidOperationException("Unrecognized user data item sort field enum value: " + field.ToString());
            }
        }
    }
}
