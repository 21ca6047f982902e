// The data service stand-in: answers each operation "group/method/field" of a package from the
// rows of the table "group/method" (see DataTables), or, for the figures the service computes,
// from the computed tables. Dates travel as unix timestamps, numbers as invariant text, flags as 1/0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalnerelAddIn.REST.Cache;
using Newtonsoft.Json.Linq;

namespace GalnerelAddIn.Service
{
    public static class DataService
    {
        private const string NoData = "no data";

        /// <summary>Tables whose fields the service computes: (field, arguments) to a value, null for no data.</summary>
        private static readonly Dictionary<string, Func<string, IList<string>, object>> Computed = new Dictionary<string, Func<string, IList<string>, object>>
        {
            ["bondcalc/ByRelCleanPrice"] = BondCalculator.ByPrice,
            ["bondcalc/ByYeldToMaturityEff"] = (field, args) => BondCalculator.ByYield(field, args, false),
            ["bondcalc/ByYeldToOffertEff"] = (field, args) => BondCalculator.ByYield(field, args, true),
            ["emissions/aci"] = BondCalculator.AccruedInterest,
            ["emissions/nonquot_diachronic_props"] = BondCalculator.Outstanding,
        };

        public static JObject Answer(string operation, IList<string> args)
        {
            int cut = operation.LastIndexOf('/');
            string table = cut > 0 ? operation.Substring(0, cut) : operation;
            string field = operation.Substring(cut + 1);
            JToken value;
            if (Computed.TryGetValue(table, out var compute))
            {
                var computed = compute(field, args);
                value = computed == null ? null : JToken.FromObject(computed);
            }
            else
            {
                value = Find(table, field, args)?[field];
            }
            return value == null
                ? new JObject { ["resolve"] = "", ["reject"] = NoData }
                : new JObject { ["resolve"] = Encode(value), ["reject"] = "" };
        }

        /// <summary>
        /// The row of the table that the arguments name and that holds the field. An argument named
        /// "date" picks the row of that date, or with an argument "rule" PREV or FOLL the nearest row
        /// before or after it; without a date, the latest row. Arguments named "_" only shape the question.
        /// </summary>
        public static JObject Find(string tableName, string field, IList<string> args)
        {
            var table = DataTables.Table(tableName);
            var names = table?["args"]?.Select(form => form.ToObject<string[]>()).FirstOrDefault(form => form.Length == args.Count);
            if (names == null)
                return null;
            IEnumerable<JObject> rows = DataTables.Rows(tableName).Where(row => row[field] != null);
            DateTime? date = null;
            string rule = null;
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i], arg = args[i]?.Trim() ?? "";
                if (name == "rule")
                    rule = arg.ToUpperInvariant();
                else if (name == "date")
                    date = ParseDate(arg) ?? DateTime.MinValue;
                else if (name != "_")
                    rows = rows.Where(row => row[name] != null && string.Equals(Text(row[name]), arg, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            var dated = rows.Where(row => row["date"] != null).OrderBy(row => ParseDate((string)row["date"])).ToList();
            if (dated.Count == 0)
                return rows.FirstOrDefault();
            if (date == null)
                return dated.Last();
            switch (rule)
            {
                case "PREV":
                    return dated.LastOrDefault(row => ParseDate((string)row["date"]) <= date);
                case "FOLL":
                    return dated.FirstOrDefault(row => ParseDate((string)row["date"]) >= date);
                default:
                    return dated.FirstOrDefault(row => ParseDate((string)row["date"]) == date);
            }
        }

        /// <summary>A value as the service sends it: dates as unix timestamps, numbers as invariant text, flags as 1/0.</summary>
        public static string Encode(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.Boolean:
                    return (bool)value ? "1" : "0";
                case JTokenType.Date:
                    return ToUnixTime((DateTime)value);
                case JTokenType.String when ParseDate((string)value) is DateTime date:
                    return ToUnixTime(date);
                default:
                    return Text(value);
            }
        }

        public static string ToUnixTime(DateTime date) =>
            ((long)(DateTime.SpecifyKind(date.Date, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(CultureInfo.InvariantCulture);

        private static string Text(JToken value) =>
            value.Type == JTokenType.Float ? ((double)value).ToString("R", CultureInfo.InvariantCulture) : value.ToString();

        /// <summary>A date written yyyy-MM-dd, as the add-in sends and the data files hold them.</summary>
        public static DateTime? ParseDate(string text) =>
            DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : (DateTime?)null;
    }
}
