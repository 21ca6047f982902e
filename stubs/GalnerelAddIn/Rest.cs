// Stand-in for the main add-in's REST clients: they send what the add-in asks to the data
// service stand-in (GalnerelAddIn.Service) and hand back its answer as the real clients do.
using System;
using System.Collections.Generic;
using System.Linq;
using GalnerelAddIn.REST.Cache;
using GalnerelAddIn.REST.Helpers;
using GalnerelAddIn.REST.Helpers.ResponseParts;
using GalnerelAddIn.REST.Includes;
using GalnerelAddIn.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalnerelAddIn.REST.Helpers.ResponseParts
{
    public class ResponseBody
    {
        [JsonProperty("items")]
        public List<Dictionary<string, string>> Items { get; set; }
    }

    /// <summary>The part of every answer that holds its body.</summary>
    public class ResponseEnvelope
    {
        [JsonProperty("request_time")]
        public string RequestTime { get; set; }

        [JsonProperty("response")]
        public ResponseBody Response { get; set; }
    }
}

namespace GalnerelAddIn.REST.Helpers
{
    public class Response : ResponseEnvelope
    {
        /// <summary>Reads an answer as the service sends it.</summary>
        internal static Response FromItems(IEnumerable<JObject> items)
        {
            var text = new JObject
            {
                ["request_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["response"] = new JObject { ["items"] = new JArray(items) }
            }.ToString();
            return JsonConvert.DeserializeObject<Response>(text);
        }
    }
}

namespace GalnerelAddIn.REST.Includes
{
    public abstract class RestClient
    {
        /// <summary>Milliseconds the client waits for the service.</summary>
        public int ConnectionTimeout { get; set; } = 15000;
    }
}

namespace GalnerelAddIn.REST
{
    public class Dictionary : RestClient
    {
        public Response GetTradingGrounds() => GetList("dictionary/trading_grounds");

        public Response GetIndexMeasure() => GetList("dictionary/index_measure");

        private static Response GetList(string table) =>
            Response.FromItems(DataTables.Rows(table).Select(row => new JObject(row.Properties().Select(p => new JProperty(p.Name, DataService.Encode(p.Value))))));
    }

    public class PackageRequest : RestClient
    {
        private readonly AddIn _addIn;

        public PackageRequest(AddIn addIn)
        {
            _addIn = addIn;
        }

        /// <summary>
        /// Sends {"lang":..,"package":[{"operation":"group/method/field","args":[..]}]} and answers one
        /// item a operation, in order: {"resolve": value, "reject": ""} or {"resolve": "", "reject": reason}.
        /// </summary>
        public Response MakePackageRequest(string postBody)
        {
            var package = (JArray)DataTables.Parse(postBody)["package"];
            _addIn.LogDebug($"Сервис данных: пакет из {package.Count} операций{Environment.NewLine}{postBody}", "Data Service");
            return Response.FromItems(package.Select(operation => DataService.Answer((string)operation["operation"], ((JArray)operation["args"]).Select(a => a.Type == JTokenType.Null ? null : a.ToString()).ToList())));
        }
    }
}
