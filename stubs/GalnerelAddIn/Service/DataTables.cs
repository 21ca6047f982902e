// Part of the data service stand-in: the service's tables, read once from the data files in
// Data/ beside the assembly. Each file maps "group/method" to a table:
// {"args": [["bond"], ["bond", "agency", "scale"]], "rows": [{"bond": "...", "field": value, ...}]}
// where each list in "args" names the arguments of one form of the question, by position.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalnerelAddIn.REST.Cache
{
    public static class DataTables
    {
        private static readonly Lazy<Dictionary<string, JObject>> _tables = new Lazy<Dictionary<string, JObject>>(Load);

        private static Dictionary<string, JObject> Load()
        {
            var folder = Path.Combine(AddIn.Folder, "Data");
            var tables = new Dictionary<string, JObject>();
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f))
                foreach (var table in Parse(File.ReadAllText(file)).Properties())
                    tables.Add(table.Name, (JObject)table.Value);
            return tables;
        }

        /// <summary>JSON with dates left as the text they are.</summary>
        public static JObject Parse(string json) =>
            JObject.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });

        public static JObject Table(string name) => _tables.Value.TryGetValue(name, out var table) ? table : null;

        public static IEnumerable<JObject> Rows(string name) => Table(name)?["rows"]?.Cast<JObject>() ?? Enumerable.Empty<JObject>();
    }
}
