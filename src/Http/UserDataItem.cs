using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.UserData.Http
{
    /// <summary>
    /// A generic user data item.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UserDataItem
    {
        /// <summary>
        /// Gets or Sets Id
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or Sets User
        /// </summary>
        [JsonProperty("user")]
        public string User { get; set; }

        /// <summary>
        /// Gets or Sets Application
        /// </summary>
        [JsonProperty("application")]
        public string Application { get; set; }

        /// <summary>
        /// Gets or Sets Category
        /// </summary>
        [DefaultValue("")]
        [JsonProperty("category", DefaultValueHandling = DefaultValueHandling.Populate)]
        public string Category { get; set; }

        /// <summary>
        /// Gets or Sets Name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or Sets Value
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; set; }

        /// <summary>
        /// Gets or Sets VisibleToOthers
        /// </summary>
        [JsonProperty("visibleToOthers")]
        public bool? VisibleToOthers { get; set; }

        /// <summary>
        /// Gets or Sets Revision
        /// </summary>
        [JsonProperty("revision")]
        public long? Revision { get; set; }

        /// <summary>
        /// Gets or Sets CreatedAt
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Gets or Sets UpdatedAt
        /// </summary>
        [JsonProperty("updatedAt")]
        public DateTime? UpdatedAt { get; set; }

        [JsonIgnore]
        public List<UserDataItemField> Projection { get; set; }

        public bool ShouldSerializeId()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.Id));
        }
        public bool ShouldSerializeUser()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.User));
        }
        public bool ShouldSerializeApplication()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.Application));
        }
        public bool ShouldSerializeCategory()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.Category));
        }
        public bool ShouldSerializeName()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.Name));
        }
        public bool ShouldSerializeValue()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.Value));
        }
        public bool ShouldSerializeVisibleToOthers()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.VisibleToOthers));
        }
        public bool ShouldSerializeRevision()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.Revision));
        }
        public bool ShouldSerializeCreatedAt()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.CreatedAt));
        }
        public bool ShouldSerializeUpdatedAt()
        {
            return (null == Projection || Projection.Contains(UserDataItemField.UpdatedAt));
        }
    }

}
