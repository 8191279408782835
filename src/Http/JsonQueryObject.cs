using JsonQuery_AMQP = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.JsonQuery;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.UserData.Http
{

    /// <summary>
    /// Query by a JSON value
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class JsonQueryObject
    {
        public JsonQuery_AMQP ToAmqpJsonQuery()
        {
            return new JsonQuery_AMQP
            {
                Operation = QueryOperationUtility.ToAmqpQueryOperation(this.Operation),
                ComparisonValue = this.ComparisonValue
            };
        }
           
        /// <summary>
        /// Gets or Sets Operation
        /// </summary>
        [JsonProperty("operation", Required = Required.Always)]
        public QueryOperation Operation { get; set; }

        /// <summary>
        /// Gets or Sets ComparisonValue
        /// </summary>
        [JsonProperty("comparisonValue", Required = Required.Always)]
        public object ComparisonValue { get; set; }
    }

}
