using Newtonsoft.Json;
using UpdateUserDataItem_AMQP = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UpdateUserDataItem;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// Update a user data item
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UpdateUserDataItem
    {
        /// <summary>
        /// Gets or Sets Id
        /// </summary>
        [JsonProperty("id", Required = Required.Always)]
        public string Id { get; set; }

        /// <summary>
        /// Gets or Sets Value
        /// </summary>
        [JsonProperty("value", Required = Required.Always)]
        public object Value { get; set; }

        /// <summary>
        /// Gets or Sets VisibleToOthers
        /// </summary>
        [JsonProperty("visibleToOthers")]
        public bool? VisibleToOthers { get; set; }

        /// <summary>
        /// Gets or Sets ExpectedRevision
        /// </summary>
        [JsonProperty("expectedRevision")]
        public long? ExpectedRevision { get; set; }

        public UpdateUserDataItem() {}

        public UpdateUserDataItem(UpdateUserDataItem_AMQP item)
        {
            Id = item.Id;
            Value = item.Value;
            VisibleToOthers = item.VisibleToOthers;
            ExpectedRevision = item.ExpectedRevision;
        }
            
        public UpdateUserDataItem_AMQP ToAmqpUpdateUserDataItem()
        {
            return new UpdateUserDataItem_AMQP
            {
                Id = this.Id,
                Value = this.Value,
                VisibleToOthers = this.VisibleToOthers,
                ExpectedRevision = this.ExpectedRevision
            };
        }
    }

}
