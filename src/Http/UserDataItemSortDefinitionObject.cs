using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UserDataItemSortDefinitionObject
    {
        /// <summary>
        /// Gets or Sets Field
        /// </summary>
        [JsonProperty("field", Required = Required.Always)]
        public UserDataItemSortField Field { get; set; }

        /// <summary>
        /// Gets or Sets OrderByDescending
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty("orderByDescending", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool OrderByDescending { get; set; }

        public NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortDefinition ToAmqpUserDataItemSortDefinition()
        {
            return new NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.UserDataItemSortDefinition()
            {
                Field = UserDataItemSortFieldUtility.ToAmqpUserDataItemSortField(Field),
                OrderByDescending = OrderByDescending
            };
        }
    }
}
