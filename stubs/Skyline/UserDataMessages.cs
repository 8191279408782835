// Stand-in for NI's Skyline platform library NationalInstruments.Skyline.SkylineMessageLibrary, written for running the User Data service.
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages
{
    public enum QueryOperation
    {
        Equal,
        NotEqual,
        LessThan,
        GreaterThan,
        LessThanOrEqual,
        GreaterThanOrEqual
    }

    public class JsonQuery
    {
        public QueryOperation Operation { get; set; }

        public object ComparisonValue { get; set; }
    }

    public class IntegerQuery
    {
        public QueryOperation Operation { get; set; }

        public long ComparisonValue { get; set; }
    }

    public class TimeQuery
    {
        public QueryOperation Operation { get; set; }

        public DateTime ComparisonValue { get; set; }
    }

    public enum UserDataItemSortField
    {
        ID,
        User,
        Application,
        Category,
        Name,
        VisibleToOthers,
        Revision,
        CreatedAt,
        UpdatedAt
    }

    public class UserDataItemSortDefinition
    {
        public UserDataItemSortField Field { get; set; }

        public bool OrderByDescending { get; set; }
    }

    public enum UserDataItemField
    {
        Id,
        User,
        Application,
        Category,
        Name,
        Value,
        VisibleToOthers,
        Revision,
        CreatedAt,
        UpdatedAt
    }

    public class UserDataItemQuery
    {
        public List<string> Ids { get; set; }

        public List<string> Applications { get; set; }

        public List<string> Categories { get; set; }

        public List<string> Names { get; set; }

        public List<JsonQuery> ValueQuery { get; set; }

        public bool? VisibleToOthers { get; set; }

        public List<IntegerQuery> RevisionQuery { get; set; }

        public List<TimeQuery> CreatedAtQuery { get; set; }

        public List<TimeQuery> UpdatedAtQuery { get; set; }

        public List<UserDataItemSortDefinition> SortBy { get; set; }

        public List<UserDataItemField> Projection { get; set; }
    }

    public class CreateOrUpdateUserDataItem
    {
        public string Application { get; set; }

        public string Category { get; set; }

        public string Name { get; set; }

        public object Value { get; set; }

        public bool? VisibleToOthers { get; set; }

        public long? ExpectedRevision { get; set; }
    }

    public class UpdateUserDataItem
    {
        public string Id { get; set; }

        public object Value { get; set; }

        public bool? VisibleToOthers { get; set; }

        public long? ExpectedRevision { get; set; }
    }

    public class UserDataItem
    {
        public string Id { get; set; }

        public string User { get; set; }

        public string Application { get; set; }

        public string Category { get; set; }

        public string Name { get; set; }

        public object Value { get; set; }

        public bool? VisibleToOthers { get; set; }

        public long? Revision { get; set; }

        public DateTime? CreatedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }
    }

    public class ErrorEntry
    {
        public string Name { get; set; }

        public string Message { get; set; }

        public List<string> Args { get; set; }

        public List<ErrorEntry> InnerErrors { get; set; } = new List<ErrorEntry>();
    }
}
