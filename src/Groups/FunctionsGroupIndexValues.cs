/*
 * Excel worksheet functions for stock index data. Each one checks its arguments and builds three
 * things: a data-source path made from a fixed prefix and a field, a parameter array, and a cache
 * id. It then hands them to CallRestPackageFunction through RunRest, which applies a converter
 * such as double, int or date, and passes the result to SendResultToExcel. GalnerelIndexMeasure
 * chains two lookups. It first reads the index's measure id, then maps that id to a name using the
 * whole measure dictionary, which is fetched and cached in its own region.
 */
using GalnerelAddIn.REST;
using ObneRen.Groups.Includes;
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ObneRen.Groups
{
    public class FunctionsGroupIndexValues : Includes.Main
    {
        #region EXCEL FUNCTIONS
        [ExcelFunction(HelpTopic = "99")]
        public static object GalnerelIndexValue([ExcelArgument(Name = "IndexID")] int indexId, 
                                                [ExcelArgument(Name = "Date", Description = "optional")] string date = null)
        {
            // The fourth argument becomes the last segment of the data-source path, giving
            // "indexes/value/GalnerelIndexValue".
            return SendResultToExcel(RunRest(() => PackagedGetIndexesValue(MethodBase.GetCurrentMethod().Name, indexId, date, "GalnerelIndexValue"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "100")]
        public static object GalnerelIndexMeasure([ExcelArgument(Name = "IndexID")] int indexId)
        {
            // ConvertResultToInt runs first, so the measure lookup below proceeds only when the
            // value arrived as a boxed int.
            RestFuncResult restResultId = RunRest(() => PackagedGetIndexesItem(MethodBase.GetCurrentMethod().Name, indexId, "measure_id"), ConvertResultToInt);

            if (restResultId.Status == ERestFuncStatus.Success && restResultId.Value != null && restResultId.Value is int)
            {
                // The dictionary keys are the "id" strings taken from the response, so the int is
                // turned back into text: a measure id of 3 is looked up as "3".
                string measureId = restResultId.Value.ToString();

                // The dictionary is fetched whole rather than per index, so one cached copy serves
                // every index.
                RestFuncResult restResultDictionary = RunRest(() => RestGetIndexMeasure(MethodBase.GetCurrentMethod().Name));
                if (restResultDictionary.Status == ERestFuncStatus.Success && restResultDictionary.Value != null)
                {
                    Dictionary<string, string> dictionary;
                    if ((dictionary = restResultDictionary.Value as Dictionary<string, string>) != null)
                    {
                        // Example: a measure id of 1 present in the dictionary is replaced by its
                        // name. An id with no entry turns the result into NoData instead of an
                        // error. A value that is not a string dictionary is sent through
                        // unchanged.
                        if (dictionary.ContainsKey(measureId))
                        {
                            restResultDictionary.Value = dictionary[measureId];
                        }
                        else
                        {
                            restResultDictionary.Status = ERestFuncStatus.NoData;
                        }
                    }
                }

                return SendResultToExcel(restResultDictionary);
            }

            // Reached when the first call failed, had no data, or did not yield an int; that
            // result is sent as it is.
            return SendResultToExcel(restResultId);
        }

        [ExcelFunction(HelpTopic = "101")]
        public static object GalnerelPreviousIndexValue([ExcelArgument(Name = "IndexID")] int indexId)
        {
            return SendResultToExcel(RunRest(() => PackagedGetIndexesItem(MethodBase.GetCurrentMethod().Name, indexId, "prev_value"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "102")]
        public static object GalnerelIndexDate([ExcelArgument(Name = "IndexID")] int indexId)
        {
            return SendResultToExcel(RunRest(() => PackagedGetIndexesItem(MethodBase.GetCurrentMethod().Name, indexId, "actual_date"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        [ExcelFunction(HelpTopic = "103")]
        public static object GalnerelPreviousIndexDate([ExcelArgument(Name = "IndexID")] int indexId)
        {
            return SendResultToExcel(RunRest(() => PackagedGetIndexesItem(MethodBase.GetCurrentMethod().Name, indexId, "prev_date"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        [ExcelFunction(HelpTopic = "104")]
        public static object GalnerelIndexName([ExcelArgument(Name = "IndexID")] int indexId)
        {
            // The extra "1" goes only into the request parameters. The cache id built in
            // PackagedGetIndexesItem does not include it.
            return SendResultToExcel(RunRest(() => PackagedGetIndexesItem(MethodBase.GetCurrentMethod().Name, indexId, "name", "1")));
        }

        [ExcelFunction(HelpTopic = "105")]
        public static object GalnerelIndexParticipantQuotes([ExcelArgument(Name = "IndexID")] int indexId,
                                                            [ExcelArgument(Name = "EmitentId")] int emitentId,
                                                            [ExcelArgument(Name = "QuoteType")] string quoteType,
                                                            [ExcelArgument(Name = "Date")] string date)
        {
            return SendResultToExcel(RunRest(() => PackagedGetIndexesIndexQuotes(MethodBase.GetCurrentMethod().Name, indexId, emitentId, quoteType, date), ConvertResultToDouble));
        }
        #endregion

        #region PACKAGED GET INDEXES
        static RestFuncResult PackagedGetIndexesValue(string callerName, int indexId, string date, string udfField)
        {
            // A blank date is allowed here, unlike in the other date-taking functions. Only a
            // non-blank date that fails to parse is an error.
            DateTime parsedDate = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(date) && !GalnerelAddIn.Libs.Utils.TryParseAsDateTime(date.Trim(), out parsedDate))
            {
                return RestFuncResult.Error;
            }

            string formattedDate;
            GalnerelAddIn.Libs.Utils.TryDateFormat(parsedDate, "yyyy-MM-dd", out formattedDate);

            // Example: index 5 with no date gives id "indexes/value/GalnerelIndexValue;5", and
            // with a date of 11 August 2015 gives "indexes/value/GalnerelIndexValue;5;2015-08-11".
            // The two are cached apart.
            object[] dataSourceFunctionParams = string.IsNullOrWhiteSpace(date) ? new object[] { indexId } : new object[] { indexId, formattedDate };
            string dataSourceFunction = "indexes/value/" + udfField;
            string id = string.IsNullOrWhiteSpace(date) ? string.Format("{0};{1}", dataSourceFunction, indexId) : string.Format("{0};{1};{2}", dataSourceFunction, indexId, formattedDate);

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }

        static RestFuncResult PackagedGetIndexesItem(string callerName, int indexId, string udfField, string additional = null)
        {
            // The additional value is appended to the parameters only when it is non-empty. The id
            // below ignores it, so calls that differ only in the additional value share one cache
            // entry.
            object[] dataSourceFunctionParams = string.IsNullOrEmpty(additional) ? new object[] { indexId } : new object[] { indexId, additional };
            string dataSourceFunction = "indexes/item/" + udfField;
            string id = string.Format("{0};{1}", dataSourceFunction, indexId);

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }

        static RestFuncResult RestGetIndexMeasure(string callerName)
        {
            // The path is fixed and takes no parameters. Caching goes to the IndexMeasure region
            // instead of a per-call id.
            const string dataSourceFunction = "dictionary/index_measure";
            ECacheRegion cacheRegion = ECacheRegion.IndexMeasure;

            return CallRestFunction(callerName, null, dataSourceFunction, cacheRegion, null,
                () => {
                    GalnerelAddIn.REST.Dictionary rest = Libs.Com.Utils.GetInstance().GetRestDictionaryInstance();
                    rest.ConnectionTimeout = CONNECTION_TIMEOUT;

                    GalnerelAddIn.REST.Helpers.Response restResult = rest.GetIndexMeasure();

                    Dictionary<string, string> dictionary = new Dictionary<string, string>();

                    // {"request_time":"2015-08-11 16:52:58","response":{"items":[{"id":"1","name":"менее 7 дней"}, ...]}

                    foreach (Dictionary<string, string> row in restResult.Response.Items)
                    {
                        // Rows missing either key are skipped. A repeated id would make
                        // Dictionary.Add throw inside this lambda.
                        if (row.ContainsKey("id") && row.ContainsKey("name"))
                        {
                            dictionary.Add(row["id"], row["name"]);
                        }
                    }
                    
                    return dictionary;
                });
        }
        #endregion

        #region PACKAGED INDEXES FUNCTIONS
        static RestFuncResult PackagedGetIndexesIndexQuotes(string callerName, int indexId, int emitentId, string quoteType, string date)
        {
            // Matching ignores case and surrounding spaces, so " Bid " is accepted as bid. Any
            // other value is an error before the date is even checked.
            string formattedQuoteType = quoteType.Trim().ToLower();
            if (formattedQuoteType != "bid" && formattedQuoteType != "ask" && formattedQuoteType != "last")
            {
                return RestFuncResult.Error;
            }

            DateTime parsedDate;
            if (string.IsNullOrWhiteSpace(date) || !GalnerelAddIn.Libs.Utils.TryParseAsDateTime(date.Trim(), out parsedDate))
            {
                return RestFuncResult.Error;
            }

            string formattedDate;
            GalnerelAddIn.Libs.Utils.TryDateFormat(parsedDate, "yyyy-MM-dd", out formattedDate);

            object[] dataSourceFunctionParams = new object[] { indexId, emitentId, formattedDate };
            // "last" reads the close field, so LAST produces the path
            // "indexes/index_quotes/close". The id keeps "last" because it uses the normalized
            // quote type, not the field.
            string udfField = formattedQuoteType == "last" ? "close" : formattedQuoteType;
            string dataSourceFunction = "indexes/index_quotes/" + udfField;
            // Example: index 5, issuer 7, quote type bid and 11 August 2015 give the id
            // "indexes/index_quotes/bid;5;7;bid;2015-08-11".
            string id = string.Format("{0};{1};{2};{3};{4}", dataSourceFunction, indexId, emitentId, formattedQuoteType, formattedDate);

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }
        #endregion
    }
}
