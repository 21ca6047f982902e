/*
 * Defines the data shapes for packaged REST requests: a request body listing named operations with
 * their arguments, a per-operation response with resolve and reject text and a result code, and a
 * cache entry pairing a request with its response and a time. Newtonsoft attributes fix the JSON
 * names and order of the request body, for example
 * {"debug_mode":0,"lang":...,"package":[{"operation":...,"args":[...]}]}. The response and cache
 * types carry no JSON attributes.
 */
using System.Collections.Generic;
using ObneRen.Libs.Com;
using ObneRen.Libs.TaskQueue;

namespace ObneRen.Groups
{
    public class PackageDataCache
    {
        public string CacheKey { get; set; }

        public System.DateTime CacheTime { get; set; }

        public PackageRequestOperation Request { get; set; }

        public PackageResponseOperation Result { get; set; }
    }

    [System.Serializable]
    public class PackageRequestData
    {

        [Newtonsoft.Json.JsonProperty(PropertyName = "debug_mode", Order = 1)]
        public int DebugMode { get; set; }

        /// <summary>
        /// Set from Utils each time an instance is created, so the language is read per request
        /// object.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "lang", Order = 2)]
        public string Language { get; set; } = Utils.GetInstance().GetLanguageISO();

        [Newtonsoft.Json.JsonProperty(PropertyName = "package", Order = 3)]
        public List<PackageRequestOperation> ListOfOperations = new List<PackageRequestOperation>();
    }

    [System.Serializable]
    public class PackageRequestOperation
    {

        [Newtonsoft.Json.JsonProperty(PropertyName = "operation", Order = 1)]
        public string OperationName { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string CacheKey { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "args", Order = 2)]
        public object[] Parameters { get; set; }
    }

    public class PackageResponseOperation
    {
        public string Resolve { get; set; }

        public string Reject { get; set; }

        public Queue.ResultCodes Code { get; set; }
    }
}
