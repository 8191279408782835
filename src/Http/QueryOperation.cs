using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// Defines QueryOperation
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum QueryOperation
    {
        /// <summary>
        /// Enum Equal for value: EQUAL
        /// </summary>
        [EnumMember(Value = "EQUAL")]
        Equal = 0,

        /// <summary>
        /// Enum NotEqual for value: NOT_EQUAL
        /// </summary>
        [EnumMember(Value = "NOT_EQUAL")]
        NotEqual = 1,

        /// <summary>
        /// Enum LessThan for value: LESS_THAN
        /// </summary>
        [EnumMember(Value = "LESS_THAN")]
        LessThan = 2,

        /// <summary>
        /// Enum GreaterThan for value: GREATER_THAN
        /// </summary>
        [EnumMember(Value = "GREATER_THAN")]
        GreaterThan = 3,

        /// <summary>
        /// Enum LessThanOrEqual for value: LESS_THAN_OR_EQUAL
        /// </summary>
        [EnumMember(Value = "LESS_THAN_OR_EQUAL")]
        LessThanOrEqual = 4,

        /// <summary>
        /// Enum GreaterThanOrEqual for value: GREATER_THAN_OR_EQUAL
        /// </summary>
        [EnumMember(Value = "GREATER_THAN_OR_EQUAL")]
        GreaterThanOrEqual = 5
    }
}
