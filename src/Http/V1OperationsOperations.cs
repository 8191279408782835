using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class V1OperationsOperations 
    {
        /// <summary>
        /// Gets or Sets QueryUserDataItems
        /// </summary>
        [JsonProperty("queryUserDataItems")]
        public Operation QueryUserDataItems { get; set; }

        /// <summary>
        /// Gets or Sets CreateOrUpdateUserDataItems
        /// </summary>
        [JsonProperty("createOrUpdateUserDataItems")]
        public Operation CreateOrUpdateUserDataItems { get; set; }

        /// <summary>
        /// Gets or Sets DeleteUserDataItems
        /// </summary>
        [JsonProperty("deleteUserDataItems")]
        public Operation DeleteUserDataItems { get; set; }

    }
}
