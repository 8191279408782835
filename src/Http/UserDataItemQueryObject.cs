using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UserDataItemQueryObject
    {
        /// <summary>
        /// Gets or Sets Ids
        /// </summary>
        [JsonProperty("ids")]
        public List<string> Ids { get; set; }

        /// <summary>
        /// Gets or Sets Applications
        /// </summary>
        [JsonProperty("applications")]
        public List<string> Applications { get; set; }

        /// <summary>
        /// Gets or Sets Categories
        /// </summary>
        [JsonProperty("categories")]
        public List<string> Categories { get; set; }

        /// <summary>
        /// Gets or Sets Names
        /// </summary>
        [JsonProperty("names")]
        public List<string> Names { get; set; }

        /// <summary>
        /// Gets or Sets ValueQuery
        /// </summary>
        [JsonProperty("valueQuery")]
        public List<JsonQueryObject> ValueQuery { get; set; }

        /// <summary>
        /// Gets or Sets VisibleToOthers
        /// </summary>
        [JsonProperty("visibleToOthers")]
        public bool? VisibleToOthers { get; set; }

        /// <summary>
        /// Gets or Sets RevisionQuery
        /// </summary>
        [JsonProperty("revisionQuery")]
        public List<IntegerQueryObject> RevisionQuery { get; set; }

        /// <summary>
        /// Gets or Sets CreatedAtQuery
        /// </summary>
        [JsonProperty("createdAtQuery")]
        public List<TimeQueryObject> CreatedAtQuery { get; set; }

        /// <summary>
        /// Gets or Sets UpdatedAtQuery
        /// </summary>
        [JsonProperty("updatedAtQuery")]
        public List<TimeQueryObject> UpdatedAtQuery { get; set; }

        /// <summary>
        /// Gets or Sets SortBy
        /// </summary>
        [JsonProperty("sortBy")]
        public List<UserDataItemSortDefinitionObject> SortBy { get; set; }

        /// <summary>
        /// Gets or Sets Projection
        /// </summary>
        [JsonProperty("projection")]
        public List<UserDataItemField> Projection { get; set; }

        public NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemQuery ToAmqpUserDataItemQuery()
        {
            return new NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemQuery()
            {
                Ids = Ids,
                Applications = Applications,
                Categories = Categories,
                Names = Names,
                ValueQuery = ValueQuery?.Select(s => s?.ToAmqpJsonQuery()).ToList(),
                VisibleToOthers = VisibleToOthers,
                RevisionQuery = RevisionQuery?.Select(s => s?.ToAmqpIntegerQuery()).ToList(),
                CreatedAtQuery = CreatedAtQuery?.Select(s => s?.ToAmqpTimeQuery()).ToList(),
                UpdatedAtQuery = UpdatedAtQuery?.Select(s => s?.ToAmqpTimeQuery()).ToList(),
                SortBy = SortBy?.Select(s => s?.ToAmqpUserDataItemSortDefinition()).ToList(),
                Projection = Projection?.Select(s => UserDataItemFieldUtility.ToAmqpUserDataItemField(s)).ToList(),
            };
        }
    }
}
