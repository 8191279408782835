using System.Collections.Generic;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// UpdateUserDataItemsPartialSuccessResponse
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UpdateUserDataItemsPartialSuccessResponse
    {
        public UpdateUserDataItemsPartialSuccessResponse()
        {
        }

        /// <summary>
        /// Gets or sets the successfully updated user data item IDs.
        /// </summary>
        [JsonProperty("succeeded", Required = Required.Always)]
        public List<string> Succeeded { get; set; }

        /// <summary>
        /// Gets or sets the failed user data items to update.
        /// </summary>
        [JsonProperty("failed", Required = Required.Always)]
        public List<UpdateUserDataItem> Failed { get; set; }

        /// <summary>
        /// Gets or sets the error
        /// </summary>
        [JsonProperty("error", Required = Required.Always)]
        public HttpError Error { get; set; }
    }

}
