using System.Collections.Generic;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class QueryUserDataItemsResponse 
    {
        /// <summary>
        /// Gets or Sets Items
        /// </summary>
        [JsonProperty("items", Required = Required.Always)]
        public List<UserDataItem> Items { get; set; }

        /// <summary>
        /// The total number of items that were returned
        /// </summary>
        [JsonProperty("totalCount", Required = Required.Always)]
        public long TotalCount { get; set; }

    }
}
