/*
 * Provides one Excel function that returns an index value for an integer index id on a date. It
 * follows the bond functions' pattern: look in the IndexValue cache region under id and date,
 * otherwise run GetIndexValue through the task queue inside ExcelAsyncUtil.Run, then read the
 * GalnerelIndexValue field from the returned dictionary.
 */
using System;
using System.Reflection;
using GalnerelAddIn.Libs;
using ObneRen.Groups.Includes;
using ExcelDna.Integration;
using ObneRen.Helpers;
using ObneRen.Libs.TaskQueue;
using ObneRen.Libs.TaskQueue.Helpers;
using Queue = ObneRen.Libs.TaskQueue.Queue;

namespace ObneRen.Groups
{
    public class IndexValues : Includes.Main
    {

        /// <summary>
        /// IndexID is an int, so unlike the bond functions there is no empty-code check.
        /// </summary>
        [ExcelFunction(HelpTopic = "30")]
        public static object GalnerelIndexValue(
             [ExcelArgument(Name = "IndexID")] int code,
             [ExcelArgument(Name = "Date", Description = "optional")] string date
        )
        {

            string notAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorized != String.Empty)
            {
                return notAuthorized;
            }

            const string udfField = "GalnerelIndexValue";
            // An omitted date means today in local time, formatted as yyyy-MM-dd so that it passes
            // through the same parser as a typed date.
            if (string.IsNullOrEmpty(date))
            {
                date = DateTime.Now.ToString("yyyy-MM-dd");
            }

            var dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] @params = { code, dateInMySqlFormat };
            PrepareFunctionBeforeExecute(@params);

            // Example: id 12 gives the key 12; followed by the converted date text.
            var cacheKey = code + ";" + dateInMySqlFormat;
            const CacheRegions cacheRegion = CacheRegions.IndexValue;
            object result = null;
            var dataFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            // Present but empty cached values answer no data without queuing a request.
            if (dataFromCache != null && dataFromCache.ContainsKey(udfField))
            {
                result = string.IsNullOrEmpty(dataFromCache[udfField])
                    ? GetNoDataMessage()
                    : dataFromCache[udfField].ToDouble();
            }
            else
            {
                // The async key uses this method's name with the id and date, so repeated
                // recalculations reattach to one pending call.
                result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
                {
                    var queueTask = Queue.AddAndWait(
                        task: new System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>>(
                            () => GetIndexValue(code, dateInMySqlFormat)),
                        cacheKey: cacheKey
                    );

                    var messageByErrorCode = GetMessageByErrorCodeIfExists(queueTask.Code);
                    if (!String.IsNullOrEmpty(messageByErrorCode))
                    {
                        return messageByErrorCode;
                    }

                    if (queueTask.Data != null && queueTask.Data.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
                    {
                        return dataValue.ToDouble();
                    }

                    return GetNoDataMessage();
                });
            }

            // #N/A from Run means the call is still pending and becomes the fetching message.
            if (result.Equals(ExcelError.ExcelErrorNA))
            {
                return GetFetchingDataMessage();
            }
            PrepareFunctionAfterExecute((result).ToString());
            return result;
        }
    }
}
