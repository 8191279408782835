using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class TimeQueryObject 
    {
        /// <summary>
        /// Gets or Sets Operation
        /// </summary>
        [JsonProperty("operation", Required = Required.Always)]
        public QueryOperation Operation { get; set; }

        /// <summary>
        /// Gets or Sets ComparisonValue
        /// </summary>
        [JsonProperty("comparisonValue", Required = Required.Always)]
        public DateTime ComparisonValue { get; set; }

        public NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.TimeQuery ToAmqpTimeQuery()
        {
            return new NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.TimeQuery()
            {
                Operation = QueryOperationUtility.ToAmqpQueryOperation(Operation),
                ComparisonValue = ComparisonValue,
            };
        }
    }
}
