using System.Collections.Generic;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class CreateOrUpdateUserDataItemsPartialSuccessResponse 
    {
        /// <summary>
        /// Gets or Sets Succeeded
        /// </summary>
        [JsonProperty("succeeded", Required = Required.Always)]
        public List<UserDataItem> Succeeded { get; set; }

        /// <summary>
        /// Gets or Sets Failed
        /// </summary>
        [JsonProperty("failed", Required = Required.Always)]
        public List<CreateOrUpdateUserDataItem> Failed { get; set; }

        /// <summary>
        /// Gets or Sets Error
        /// </summary>
        [JsonProperty("error", Required = Required.Always)]
        public NationalInstruments.Skyline.SkylineUtilities.WebServices.HttpError Error { get; set; }

    }
}
