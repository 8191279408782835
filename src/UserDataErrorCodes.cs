using System.Net;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.UserData
{
    /// <summary>
    /// User data message bus error codes.
    /// </summary>
    public static class UserDataErrorCodes
    {
        /// <summary>
        /// There is no User Data configuration file.
        /// </summary>
        public static readonly ErrorCode ConfigurationMissing = ErrorCode.Register(
            "UserData",
            "ConfigurationMissing",
            "User Data configuration missing. Please check UserData.json in the Config directory.",
            HttpStatusCode.InternalServerError,
            -254100);

        /// <summary>
        /// The User Data database configuration is invalid.
        /// </summary>
        public static readonly ErrorCode InvalidDatabaseConfiguration = ErrorCode.Register(
            "UserData",
            "InvalidDatabaseConfiguration",
            "Invalid database configuration. Please check UserData.json in the Config directory.",
            HttpStatusCode.InternalServerError,
            -254101);

        /// <summary>
        /// A connection to Mongo timed out.
        /// </summary>
        public static readonly ErrorCode MongoConnectionTimedOut = ErrorCode.Register(
            "UserData",
            "MongoConnectionTimedOut",
            "Connection to Mongo database timed out.",
            HttpStatusCode.InternalServerError,
            -254102);

        /// <summary>
        /// A Mongo connection was interrupted.
        /// </summary>
        public static readonly ErrorCode MongoConnectionInterrupted = ErrorCode.Register(
            "UserData",
            "MongoConnectionInterrupted",
            "The Mongo connection was interrupted.",
            HttpStatusCode.InternalServerError,
            -254103);

        /// <summary>
        /// The ID specified is invalid.
        /// </summary>
        public static readonly ErrorCode InvalidId = ErrorCode.Register(
            "UserData",
            "InvalidId",
            "Invalid ID: {0}.",
            HttpStatusCode.BadRequest,
            -254104);

        /// <summary>
        /// A Mongo-related error occurred.
        /// </summary>
        public static readonly ErrorCode MongoError = ErrorCode.Register(
            "UserData",
            "MongoError",
            "A Mongo-related error occurred.",
            HttpStatusCode.InternalServerError,
            -254105);

        /// <summary>
        /// A query included an invalid comparison operator.
        /// </summary>
        public static readonly ErrorCode InvalidComparisonOperatorError = ErrorCode.Register(
            "UserData",
            "InvalidComparisonOperatorError",
            "Invalid comparison operator.",
            HttpStatusCode.BadRequest,
            -254106);

        /// <summary>
        /// Skip must be non-negative.
        /// </summary>
        public static readonly ErrorCode SkipCannotBeNegative = ErrorCode.Register(
            "UserData",
            "SkipCannotBeNegative",
            "Skip parameter cannot be negative.",
            HttpStatusCode.BadRequest,
            -254107);

        /// <summary>
        /// Take must be non-negative.
        /// </summary>
        public static readonly ErrorCode TakeCannotBeNegative = ErrorCode.Register(
            "UserData",
            "TakeCannotBeNegative",
            "Take parameter cannot be negative.",
            HttpStatusCode.BadRequest,
            -254108);

        /// <summary>
        /// There is no one logged in.
        /// </summary>
        public static readonly ErrorCode NotLoggedIn = ErrorCode.Register(
            "UserData",
            "NotLoggedIn",
            "There is no user logged in.",
            HttpStatusCode.Unauthorized,
            -254110);

        /// <summary>
        /// The expected revision did not match the current revision.
        /// </summary>
        public static readonly ErrorCode ExpectedRevisionFailed = ErrorCode.Register(
            "UserData",
            "ExpectedRevisionFailed",
            "Expected revision failed. The specified revision did not match the current revision.",
            HttpStatusCode.Conflict,
            -254111);

        /// <summary>
        /// An entry with the same user, application, category, and name already exists.
        /// </summary>
        public static readonly ErrorCode EntryAlreadyExists = ErrorCode.Register(
            "UserData",
            "EntryAlreadyExists",
            "A user data item entry that has the same user, application, category, and name fields already exists.",
            HttpStatusCode.BadRequest,
            -254112);
    }
}
