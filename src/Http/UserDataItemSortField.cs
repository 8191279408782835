using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// Defines UserDataItemSortField
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UserDataItemSortField
    {
        /// <summary>
        /// Enum Id for value: ID
        /// </summary>
        [EnumMember(Value = "ID")]
        Id = 0,

        /// <summary>
        /// Enum User for value: USER
        /// </summary>
        [EnumMember(Value = "USER")]
        User = 1,

        /// <summary>
        /// Enum Application for value: APPLICATION
        /// </summary>
        [EnumMember(Value = "APPLICATION")]
        Application = 2,

        /// <summary>
        /// Enum Category for value: CATEGORY
        /// </summary>
        [EnumMember(Value = "CATEGORY")]
        Category = 3,

        /// <summary>
        /// Enum Name for value: NAME
        /// </summary>
        [EnumMember(Value = "NAME")]
        Name = 4,

        /// <summary>
        /// Enum VisibleToOthers for value: VISIBLE_TO_OTHERS
        /// </summary>
        [EnumMember(Value = "VISIBLE_TO_OTHERS")]
        VisibleToOthers = 5,

        /// <summary>
        /// Enum Revision for value: REVISION
        /// </summary>
        [EnumMember(Value = "REVISION")]
        Revision = 6,

        /// <summary>
        /// Enum CreatedAt for value: CREATED_AT
        /// </summary>
        [EnumMember(Value = "CREATED_AT")]
        CreatedAt = 7,

        /// <summary>
        /// Enum UpdatedAt for value: UPDATED_AT
        /// </summary>
        [EnumMember(Value = "UPDATED_AT")]
        UpdatedAt = 8
    }
}
