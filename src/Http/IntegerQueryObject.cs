using IntegerQuery_AMQP = NationalInstruments.Skyline.SkylineMessageLibrary.UserDataMessages.IntegerQuery;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.UserData.Http
{

    /// <summary>
    /// Query by a numeric (int64) value
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class IntegerQueryObject
    {
        public IntegerQuery_AMQP ToAmqpIntegerQuery()
        {
            return new IntegerQuery_AMQP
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
        public long ComparisonValue { get; set; }
    }

}
