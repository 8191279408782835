using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using AmqpUserDataItem = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItem;
using HttpUserDataItem = NationalInstruments.Skyline.UserData.Http.UserDataItem;

namespace NationalInstruments.Skyline.UserData.Model
{
    /// <summary>
    /// Model to use for user data items in Mongo.
    /// </summary>
    public class UserDataItemModel
    {
        /// <summary>
        /// Document unique ID in Mongo.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// Username string value.
        /// </summary>
        [BsonElement("user")]
        public string User { get; set; }

        /// <summary>
        /// Application string value.
        /// </summary>
        [BsonElement("application")]
        public string Application { get; set; }

        /// <summary>
        /// Category string value.
        /// </summary>
        [BsonElement("category")]
        public string Category { get; set; }

        /// <summary>
        /// Name string value.
        /// </summary>
        [BsonElement("name")]
        public string Name { get; set; }

        /// <summary>
        /// Value, which is any BSON value (document, array, string, int, double, etc...)
        /// </summary>
        [BsonElement("value")]
        public BsonValue Value { get; set; }

        /// <summary>
        /// VisibleToOthers.
        /// </summary>
        [BsonElement("visibleToOthers")]
        public bool VisibleToOthers { get; set; }

        /// <summary>
        /// Revision.
        /// </summary>
        [BsonElement("revision")]
        public long Revision { get; set; }

        /// <summary>
        /// CreatedAt.
        /// </summary>
        [BsonRepresentation(BsonType.Document)]
        [BsonElement("createdAt")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// UpdatedAt.
        /// </summary>
        [BsonRepresentation(BsonType.Document)]
        [BsonElement("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="user">User.</param>
        /// <param name="application">Application.</param>
        /// <param name="category">Category.</param>
        /// <param name="name">Name.</param>
        /// <param name="value">BSON value.</param>
        /// <param name="visibleToOthers">Indicates whether the item is visible to others.</param>
        /// <param name="revision">Revision.</param>
        /// <param name="createdAt">Last item creation time.</param>
        /// <param name="updatedAt">Last item update time.</param>
        public UserDataItemModel(string id, string user, string application, string category, string name, BsonValue value, bool visibleToOthers, long revision, DateTime createdAt, DateTime updatedAt)
        {
            Id = id;
            User = user;
            Application = application;
            Category = category;
            Name = name;
            Value = value;
            VisibleToOthers = visibleToOthers;
            Revision = revision;
            CreatedAt = createdAt;
            UpdatedAt = updatedAt;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="userDataItem">User data item.</param>
        public UserDataItemModel(HttpUserDataItem userDataItem) : this(
            userDataItem.Id,
            userDataItem.User,
            userDataItem.Application,
            userDataItem.Category,
            userDataItem.Name,
            SerializeToBsonValue(userDataItem.Value),
            userDataItem.VisibleToOthers.GetValueOrDefault(),
            userDataItem.Revision.GetValueOrDefault(),
            userDataItem.CreatedAt.GetValueOrDefault(),
            userDataItem.UpdatedAt.GetValueOrDefault())
        { }

        /// <summary>
        /// Serialize to BSON value.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <returns>BSON value.</returns>
        public static BsonValue SerializeToBsonValue(object value)
        {
            // Null becomes BsonNull rather than a null reference, so Value always holds a BSON
            // value.
            if (value == null)
            {
                return BsonNull.Value;
            }

            // IsSubclassOf returns false for the type itself, which is why equality is tested
            // separately. Any BsonValue, such as a BsonDocument, is kept as it is and skips the
            // JSON round trip.
            if (value.GetType().IsSubclassOf(typeof(BsonValue)) || value.GetType() == typeof(BsonValue))
            {
                return (BsonValue)value;
            }

            // Any other object is written as text by Json.NET and parsed back as BSON, so its
            // property names and formats are the ones Json.NET writes.
            return BsonSerializer.Deserialize<BsonValue>(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Convert to a UserData-HTTP user data item.
        /// </summary>
        /// <param name="projection">Projection.</param>
        /// <returns>A UserData-HTTP user data item.</returns>
        public HttpUserDataItem ToHttpUserDataItem(List<Http.UserDataItemField> projection = null)
        {
            // Every field is copied here. The projection is attached as given and is not applied.
            return new HttpUserDataItem
            {
                Id = Id,
                User = User,
                Application = Application,
                Category = Category,
                Name = Name,
                Value = Value,
                VisibleToOthers = VisibleToOthers,
                Revision = Revision,
                CreatedAt = CreatedAt,
                UpdatedAt = UpdatedAt,
                Projection = projection
            };
        }

        /// <summary>
        /// Convert to an AMQP user data item.
        /// </summary>
        /// <param name="projection">Projection.</param>
        /// <returns>An AMQP user data item.</returns>
        public AmqpUserDataItem ToAmqpUserDataItem(List<SkylineMessageLibrary.UserDataMessages.UserDataItemField> projection)
        {
            // These fields are lifted to nullable so that fields left out of the projection can be
            // cleared.
            bool? visibleToOthers = VisibleToOthers;
            long? revision = Revision;
            DateTime? createdAt = CreatedAt;
            DateTime? updatedAt = UpdatedAt;

            // A null projection keeps every field. A non-null one clears whichever of the four
            // fields below it does not name. Id, User, Application, Category, Name and Value are
            // always copied. Example: a projection of only Revision leaves VisibleToOthers,
            // CreatedAt and UpdatedAt null, and an empty list clears all four.
            if (projection != null)
            {
                if (!projection.Contains(SkylineMessageLibrary.UserDataMessages.UserDataItemField.VisibleToOthers))
                {
                    visibleToOthers = null;
                }

                if (!projection.Contains(SkylineMessageLibrary.UserDataMessages.UserDataItemField.Revision))
                {
                    revision = null;
                }

                if (!projection.Contains(SkylineMessageLibrary.UserDataMessages.UserDataItemField.CreatedAt))
                {
                    createdAt = null;
                }

                if (!projection.Contains(SkylineMessageLibrary.UserDataMessages.UserDataItemField.UpdatedAt))
                {
                    updatedAt = null;
                }
            }

            return new AmqpUserDataItem
            {
                Id = Id,
                User = User,
                Application = Application,
                Category = Category,
                Name = Name,
                Value = Value,
                VisibleToOthers = visibleToOthers,
                Revision = revision,
                CreatedAt = createdAt,
                UpdatedAt = updatedAt
            };
        }
    }
}
