using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages;
using CreateOrUpdateUserDataItem_AMQP = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.CreateOrUpdateUserDataItem;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// Add or Update a user data item
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class CreateOrUpdateUserDataItem
    {
        public CreateOrUpdateUserDataItem()
        {
        }

        public CreateOrUpdateUserDataItem(CreateOrUpdateUserDataItem_AMQP item)
        {
            Application = item.Application;
            Category = item.Category;
            Name = item.Name;
            Value = item.Value;
            VisibleToOthers = item.VisibleToOthers;
            ExpectedRevision = item.ExpectedRevision;
        }
            
        public CreateOrUpdateUserDataItem_AMQP ToAmqpCreateOrUpdateUserDataItem()
        {
            return new CreateOrUpdateUserDataItem_AMQP
            {
                Application = this.Application,
                Category = this.Category,
                Name = this.Name,
                Value = this.Value,
                VisibleToOthers = this.VisibleToOthers,
                ExpectedRevision = this.ExpectedRevision
            };
        }
            
        /// <summary>
        /// Gets or Sets Application
        /// </summary>
        [JsonProperty("application", Required = Required.Always)]
        public string Application { get; set; }

        /// <summary>
        /// Gets or Sets Category
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [JsonProperty("category", DefaultValueHandling = DefaultValueHandling.Populate)]
        public string Category { get; set; }

        /// <summary>
        /// Gets or Sets Name
        /// </summary>
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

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
    }

}
