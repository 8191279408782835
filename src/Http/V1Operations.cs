using System;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.UserData.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class V1Operations 
    {  
        /// <summary>
        /// Gets or Sets Operations
        /// </summary>
        [JsonProperty("operations")]
        public V1OperationsOperations Operations { get; set; }

        public V1Operations()
        {
            Operations = new V1OperationsOperations()
            {
                QueryUserDataItems = new Operation()
                {
                    Available = true,
                    Version = 1
                }, 
                CreateOrUpdateUserDataItems = new Operation()
                {
                    Available = true,
                    Version = 1
                },
                DeleteUserDataItems = new Operation()
                {
                    Available = true,
                    Version = 1
                }
            };       
        }     
    }
}
