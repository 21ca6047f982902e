/*
 * Provides Excel functions for index data. They return an index value on a date, or the measure
 * name, previous value, actual date or previous date from an index info record. The value goes
 * through CallRestPackageFunction under an "indexes/value/" operation name. The info fields go
 * through CallRestFunction with a loader that requests IndexInfo for one id. The measure function
 * chains two lookups: it reads measure_id from the info record, then maps it to a name through one
 * cached dictionary of all measures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExcelDna.Integration;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Com;
using ObneRen.Libs.TaskQueue;

namespace ObneRen.Groups
{
    public class FunctionsGroupIndexValues : Main
    {

        /// <summary>
        /// IndexID is an int here but a string in the info functions, which check it with
        /// int.TryParse themselves.
        /// </summary>
        [ExcelFunction(HelpTopic = "30")]
        public static object GalnerelIndexValue([ExcelArgument(Name = "IndexID")] int indexId, [ExcelArgument(Name = "Date", Description = "optional")] string date = null)
        {
            // The udfField "GalnerelIndexValue" also forms the operation name and the start of the
            // cache key. It matches the single entry of LIST_FIELDS_INDEX_VALUE.
            return RestGetIndexValue(MethodInfo.GetCurrentMethod().Name, indexId, date, "GalnerelIndexValue", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "76")]
        public static object GalnerelIndexMeasure([ExcelArgument(Name = "IndexID")] string indexId)
        {
            // No converter is passed, so the measure id comes back as text, or as an error value
            // or message.
            object result = RestGetIndexInfo(MethodInfo.GetCurrentMethod().Name, indexId, "measure_id");

            if (result != null)
            {
                string measureId = result.ToString();

                // Only an integer-looking id leads to the dictionary lookup; an error value,
                // message or non-numeric text is returned unchanged. The lookup uses measureId as
                // text, not intValue, so the dictionary key must match the string exactly.
                if (int.TryParse(measureId, out int intValue))
                {
                    object measures = RestGetIndexMeasure(MethodInfo.GetCurrentMethod().Name);
                    // Anything other than the dictionary, such as an authorization message, is
                    // passed back to the cell unchanged.
                    if (measures is Dictionary<string, string>)
                    {
                        Dictionary<string, string> dict = (Dictionary<string, string>)measures;
                        if (dict.ContainsKey(measureId))
                        {
                            return dict[measureId];
                        }
                        else
                        {
                            // An id that parses but has no entry in the measure dictionary returns
                            // the no-data message rather than #VALUE!.
                            return GetNoDataMessage();
                        }
                    }
                    else
                    {
                        return measures;
                    }
                }
            }

            return result;
        }

        [ExcelFunction(HelpTopic = "77")]
        public static object GalnerelPreviousIndexValue([ExcelArgument(Name = "IndexID")] string indexId)
        {
            return RestGetIndexInfo(MethodInfo.GetCurrentMethod().Name, indexId, "prev_value", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "78")]
        public static object GalnerelIndexDate([ExcelArgument(Name = "IndexID")] string indexId)
        {
            return RestGetIndexInfo(MethodInfo.GetCurrentMethod().Name, indexId, "actual_date", ConvertResultToDateTime, FormatCellAsDateTime);
        }

        [ExcelFunction(HelpTopic = "79")]
        public static object GalnerelPreviousIndexDate([ExcelArgument(Name = "IndexID")] string indexId)
        {
            return RestGetIndexInfo(MethodInfo.GetCurrentMethod().Name, indexId, "prev_date", ConvertResultToDateTime, FormatCellAsDateTime);
        }

        /// <summary>
        /// With an empty date, today's date is used for the cache key but the request carries only
        /// the index id. With a date, the trimmed text is parsed and sent as a second argument.
        /// </summary>
        private static object RestGetIndexValue(string callerName, int indexId, string date, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string msgNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (msgNotAuthorized != string.Empty)
            {
                return msgNotAuthorized;
            }

            string dateInMySqlFormat = null;
            object[] parameters = null;
            if (string.IsNullOrEmpty(date))
            {
                // Today's date goes through the same parser, so the cache key changes from day to
                // day even though the request does not.
                dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(DateTime.Now.ToString("yyyy-MM-dd"));
                parameters = new object[] { indexId };
            }
            else
            {
                dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date.Trim());
                parameters = new object[] { indexId, dateInMySqlFormat };
            }

            // A date that cannot be parsed gives #VALUE! before any request.
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            // For example, index 5 on day D gives "indexes/value/GalnerelIndexValue;5;D", with D
            // in MySQL format.
            string cacheKey = String.Format("indexes/value/{0};{1};{2}", udfField, indexId, dateInMySqlFormat);

            object result = CallRestPackageFunction(callerName, "indexes/value/" + udfField, parameters, cacheKey, funcConvert, false);

            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }

        /// <summary>
        /// Checks that indexId is an integer string, then caches the info record under the id text
        /// in the IndexInfo region. The four info functions share that key and differ only in the
        /// field read and the conversion.
        /// </summary>
        private static object RestGetIndexInfo(string callerName, string indexId, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string msgNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (msgNotAuthorized != string.Empty)
            {
                return msgNotAuthorized;
            }

            if (string.IsNullOrEmpty(indexId) || !int.TryParse(indexId, out int indexIdInt))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] parameters = { indexId };

            object result = CallRestFunction(callerName, parameters, indexId, CacheRegions.IndexInfo, udfField, () =>
            {
                var repoApiRest = Utils.GetInstance().GetRestIndexesInstance();
                repoApiRest.ConnectionTimeout = ConnectionTimeout;

                // The request takes a list of ids but is given only one. LIST_FIELDS_INDEX_INFO
                // names the four fields these functions read.
                return PrepareData(repoApiRest.IndexInfo(new List<int> { indexIdInt }), RequestFields.LIST_FIELDS_INDEX_INFO);
            }, funcConvert);

            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }

        /// <summary>
        /// Loads the whole measure dictionary under the fixed key "dictionary/index_measure", with
        /// no parameters or field, so one cached map serves every index.
        /// </summary>
        private static object RestGetIndexMeasure(string callerName)
        {
            string msgNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (msgNotAuthorized != string.Empty)
            {
                return msgNotAuthorized;
            }

            string cacheKey = "dictionary/index_measure";

            return CallRestFunction(callerName, null, cacheKey, CacheRegions.IndexMeasure, null, () =>
            {
                var repoApiRest = Utils.GetInstance().GetRestDictionaryInstance();
                repoApiRest.ConnectionTimeout = ConnectionTimeout;

                var response = repoApiRest.GetIndexMeasure();
                Dictionary<string, string> values = new Dictionary<string, string>();

                // Items without id or name are skipped, and a repeated id makes Add throw. For
                // example, items {id 1, name A} and {id 2} give {"1": "A"}.
                foreach (Dictionary<string, string> item in response.response.items)
                {
                    if (item.ContainsKey("id") && item.ContainsKey("name"))
                    {
                        values.Add(item["id"], item["name"]);
                    }
                }

                return values;
            });
        }
    }
}
