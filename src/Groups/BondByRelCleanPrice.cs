/*
 * Exposes Excel worksheet functions that return bond analytics for a bond code and a date. Most of
 * them also take a clean price, while the two clean-price calculators take a yield instead. Most
 * functions only choose a result field name and hand off to GetUdfByRelCleanPrice. That helper
 * validates the input, normalizes the price and date, and looks the field up in the
 * BondByRelCleanPrice cache region under a key built from code, price and date. On a cache miss,
 * ExcelAsyncUtil.Run enqueues a task on the shared Queue and waits for its dictionary of string
 * fields. Excel-DNA yields #N/A while that call is pending, and every entry point turns this into
 * the fetching-data message; a finished result goes through PrepareFunctionAfterExecute before
 * being returned.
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
    /// <summary>
    /// All members are static and the class declares no fields, so each call carries its whole
    /// input in its arguments.
    /// </summary>
    public class BondByRelCleanPrice : Includes.Main
    {
        #region udf: функции для получения данных по релиз функциям - облигации по цене

        /// <summary>
        /// Each thin wrapper differs only in the field it reads. The helper takes price before
        /// date, so the arguments are reordered when it is called. Wrappers given identical
        /// arguments read the same cache key but, because the field name is the async key, start
        /// separate asynchronous calls.
        /// </summary>
        [ExcelFunction(HelpTopic = "48")]
        public static object GalnerelCalcCY(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "CY";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "49")]
        public static object GalnerelCalcYTM(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "YTMeff";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "50")]
        public static object GalnerelCalcYTP(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "YTOeff";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "51")]
        public static object GalnerelCalcDuration(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "DurationToMaturityDays";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "52")]
        public static object GalnerelCalcDurationToPutCall(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "DurationToPutCallDays";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "57")]
        public static object GalnerelCalcConv(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "ConvexityToMaturity";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "58")]
        public static object GalnerelCalcConvToPutCall(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "ConvexityToPutCall";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        /// <summary>
        /// Repeats the GetUdfByRelCleanPrice flow inline because it reads two fields. GSpread is
        /// preferred, and TSpread is the fallback when GSpread is missing or empty.
        /// </summary>
        [ExcelFunction(HelpTopic = "66")]
        public static object GalnerelCalcGSpread(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            // Any non-empty string from this check is returned to the cell in place of a value,
            // and nothing else runs.
            string notAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorized != String.Empty)
            {
                return notAuthorized;
            }

            // An empty code or price yields #VALUE! before any cache or queue work is done.
            if (string.IsNullOrEmpty(code))
            {
                return ExcelError.ExcelErrorValue;
            }

            if (string.IsNullOrEmpty(price))
            {
                return ExcelError.ExcelErrorValue;
            }
            // The normalized text, not the raw argument, goes into the cache key, the async
            // parameters and the queued request.
            price = price.ToDoubleString();

            // A date the parser rejects must come back null or empty to be reported as #VALUE!;
            // any other return is used verbatim as the date part of the key.
            var dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            // The same array identifies the call to ExcelAsyncUtil.Run, so a recalculation with
            // identical arguments reattaches to the running call instead of starting a new one.
            object[] @params = { code, price, dateInMySqlFormat };
            PrepareFunctionBeforeExecute(@params);

            const string gSpreadField = "GSpread";
            const string tSpreadField = "TSpread";

            // Example: code ABC with a normalized price of 99.5 gives the key ABC;99.5; followed
            // by the converted date text. The key holds no field name, so one entry can serve
            // every field for that bond, price and date.
            var cacheKey = code + ";" + price + ";" + dateInMySqlFormat;
            const CacheRegions cacheRegion = CacheRegions.BondByRelCleanPrice;
            object result = null;
            var dataFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            // A cached dictionary counts as a hit when either spread key is present, even with an
            // empty value. An empty value then produces the no-data message instead of a new
            // request.
            if (dataFromCache != null && (dataFromCache.ContainsKey(gSpreadField) || dataFromCache.ContainsKey(tSpreadField)))
            {
                // TSpread is consulted only when GSpread is absent or empty, so a non-empty
                // GSpread always wins.
                dataFromCache.TryGetValue(gSpreadField, out var udfValue);
                if (string.IsNullOrEmpty(udfValue))
                {
                    dataFromCache.TryGetValue(tSpreadField, out udfValue);
                }
                result = string.IsNullOrEmpty(udfValue)
                    ? GetNoDataMessage()
                    : udfValue.ToDouble();
            }
            else
            {
                // Run returns ExcelError.ExcelErrorNA while the delegate is still working and the
                // delegate's return value once it finishes. The delegate can therefore block on
                // the queue without stalling the calculation.
                result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name,  @params, delegate
                {
                    // Unlike GetUdfByRelCleanPrice, this passes the computed key to the queue as
                    // its cache key.
                    var queueTask = Queue.AddAndWait(
                        task: new System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>>(
                            () => GetUdfByRelCleanPrice(code, price, dateInMySqlFormat)),
                        cacheKey: cacheKey
                    );

                    // A non-empty message for the task's error code takes precedence over any data
                    // the task returned.
                    var messageByErrorCode = GetMessageByErrorCodeIfExists(queueTask.Code);
                    if (!String.IsNullOrEmpty(messageByErrorCode))
                    {
                        return messageByErrorCode;
                    }

                    // Applies the same GSpread-then-TSpread preference to fresh data. If both are
                    // missing or empty, execution falls through to the no-data message.
                    if (queueTask.Data != null && (queueTask.Data.ContainsKey(gSpreadField) || queueTask.Data.ContainsKey(tSpreadField)))
                    {
                        queueTask.Data.TryGetValue(gSpreadField, out var udfValue);
                        if (string.IsNullOrEmpty(udfValue))
                        {
                            queueTask.Data.TryGetValue(tSpreadField, out udfValue);
                        }
                        if (!string.IsNullOrEmpty(udfValue))
                        {
                            return udfValue.ToDouble();
                        }
                    }

                    return GetNoDataMessage();
                });
            }

            // #N/A from Run means the call is still pending. The fetching message is returned and
            // PrepareFunctionAfterExecute is skipped until the final value arrives.
            if (result.Equals(ExcelError.ExcelErrorNA))
            {
                return GetFetchingDataMessage();
            }
            // Reached only with a final value: a number, the no-data message or an error-code
            // message.
            PrepareFunctionAfterExecute((result).ToString());
            return result;
        }

        /// <summary>
        /// A CalcTo of 1 selects ZSpreadSwap. Any other value, including 0 when the optional int
        /// argument is omitted, selects ZSpreadGCurve.
        /// </summary>
        [ExcelFunction(HelpTopic = "63")]
        public static object GalnerelCalcZSpread(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price,
            [ExcelArgument(Name = "CalcTo", Description = "optional")] int calcTo
        )
        {
            var udfField = calcTo == 1 ? "ZSpreadSwap" : "ZSpreadGCurve";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        /// <summary>
        /// Takes no price and always passes a fixed 100.0. Every ACI call for a given bond and date
        /// therefore shares one cache key and one async parameter set.
        /// </summary>
        [ExcelFunction(HelpTopic = "5")]
        public static object GalnerelACI(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date
        )
        {
            const string udfField = "ACI";
            const string price = "100.0";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }
        #endregion

        #region udf: расчет по цене

        #region цена в проценатах

        /// <summary>
        /// Works in reverse: a yield goes in and CleanPricePercent comes out. Results are cached in
        /// the separate BondsCleanPriceCalcYTM region under a code;yield;date key, and fresh values
        /// are produced by GetGalnerelCleanPriceCalcYTM.
        /// </summary>
        [ExcelFunction(HelpTopic = "64")]
        public static object GalnerelCleanPriceCalcYTM(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "YTM")] string ytm)
        {
            string notAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorized != String.Empty)
            {
                return notAuthorized;
            }

            if (string.IsNullOrEmpty(code))
            {
                return ExcelError.ExcelErrorValue;
            }

            if (string.IsNullOrEmpty(ytm))
            {
                return ExcelError.ExcelErrorValue;
            }
            // The normalized yield text is what the key, the async parameters and the request use.
            ytm = ytm.ToDoubleString();

            var dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] @params = { code, ytm, dateInMySqlFormat };
            PrepareFunctionBeforeExecute(@params);

            // Example: code ABC with yield 7.25 gives ABC;7.25; plus the date text. Because it is
            // looked up in its own region, it does not read a price-keyed entry with the same
            // text.
            var cacheKey = code + ";" + ytm + ";" + dateInMySqlFormat;
            const CacheRegions cacheRegion = CacheRegions.BondsCleanPriceCalcYTM;
            const string udfField = "CleanPricePercent";
            object result = null;
            var dataFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (dataFromCache != null && dataFromCache.ContainsKey(udfField))
            {
                // Here zero also counts as no data, through IsNullEmptyOrZero, so a price of 0 or
                // 0.0 shows the no-data message rather than 0.
                result = dataFromCache[udfField].IsNullEmptyOrZero()
                    ? GetNoDataMessage() 
                    : dataFromCache[udfField].ToDouble();
            }
            else
            {
                // The async key is this method's own name, so YTM and YTP requests with equal
                // arguments stay separate.
                result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name,  @params, delegate
                {
                    var queueTask = Queue.AddAndWait(
                        task: new System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>>(
                            () => GetGalnerelCleanPriceCalcYTM(code, ytm, dateInMySqlFormat)),
                        cacheKey: cacheKey
                    );

                    var messageByErrorCode = GetMessageByErrorCodeIfExists(queueTask.Code);
                    if (!String.IsNullOrEmpty(messageByErrorCode))
                    {
                        return messageByErrorCode;
                    }

                    // A missing field and a zero field both fall through to the no-data message.
                    if (queueTask.Data != null && queueTask.Data.TryGetValue(udfField, out var dataValue) && !dataValue.IsNullEmptyOrZero())
                    {
                        return dataValue.ToDouble();
                    }

                    return GetNoDataMessage();
                });
            }

            if (result.Equals(ExcelError.ExcelErrorNA))
            {
                return GetFetchingDataMessage();
            }
            PrepareFunctionAfterExecute((result).ToString());
            return result;
        }

        /// <summary>
        /// Follows the same flow as GalnerelCleanPriceCalcYTM. It reads the same CleanPricePercent
        /// field but from the BondsCleanPriceCalcYTP region, and gets fresh data from
        /// GetGalnerelCleanPriceCalcYTP.
        /// </summary>
        [ExcelFunction(HelpTopic = "65")]
        public static object GalnerelCleanPriceCalcYTP(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "YTP")] string ytp)
        {
            string notAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorized != String.Empty)
            {
                return notAuthorized;
            }

            if (string.IsNullOrEmpty(code))
            {
                return ExcelError.ExcelErrorValue;
            }

            if (string.IsNullOrEmpty(ytp))
            {
                return ExcelError.ExcelErrorValue;
            }
            ytp = ytp.ToDoubleString();

            var dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] @params = { code, ytp, dateInMySqlFormat };
            PrepareFunctionBeforeExecute(@params);

            var cacheKey = code + ";" + ytp + ";" + dateInMySqlFormat;
            const CacheRegions cacheRegion = CacheRegions.BondsCleanPriceCalcYTP;
            const string udfField = "CleanPricePercent";
            object result = null;
            var dataFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (dataFromCache != null && dataFromCache.ContainsKey(udfField))
            {
                result = dataFromCache[udfField].IsNullEmptyOrZero()
                    ? GetNoDataMessage() 
                    : dataFromCache[udfField].ToDouble();
            }
            else
            {
                result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name,  @params, delegate
                {
                    var queueTask = Queue.AddAndWait(
                        task: new System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>>(
                            () => GetGalnerelCleanPriceCalcYTP(code, ytp, dateInMySqlFormat)),
                        cacheKey: cacheKey
                    );

                    var messageByErrorCode = GetMessageByErrorCodeIfExists(queueTask.Code);
                    if (!String.IsNullOrEmpty(messageByErrorCode))
                    {
                        return messageByErrorCode;
                    }

                    if (queueTask.Data != null && queueTask.Data.TryGetValue(udfField, out var dataValue) && !dataValue.IsNullEmptyOrZero())
                    {
                        return dataValue.ToDouble();
                    }

                    return GetNoDataMessage();
                });
            }

            // A pending call shows the fetching message and skips PrepareFunctionAfterExecute.
            if (result.Equals(ExcelError.ExcelErrorNA))
            {
                return GetFetchingDataMessage();
            }
            PrepareFunctionAfterExecute((result).ToString());
            return result;
        }

        #endregion

        /// <summary>
        /// Uses the shared price path, where only null or empty counts as missing. A value of 0 is
        /// therefore returned as 0, unlike the clean-price calculators.
        /// </summary>
        [ExcelFunction(HelpTopic = "67")]
        public static object GalnerelCalcPVBPToMaturity(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "PVBPToMaturity";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "68")]
        public static object GalnerelCalcPVBPToPutCall(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "PVBPToPutCall";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "69")]
        public static object GalnerelCalcModifiedDurationToMaturity(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "ModifiedDurationToMaturity";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }

        [ExcelFunction(HelpTopic = "70")]
        public static object GalnerelCalcModifiedDurationToPutCall(
            [ExcelArgument(Name = "BondID")] string code,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            const string udfField = "ModifiedDurationToPutCall";
            return GetUdfByRelCleanPrice(code, price, date, udfField);
        }
        #endregion

        #region helpers
        /// <summary>
        /// Shared path for the price-based fields. It checks the BondByRelCleanPrice cache for
        /// udfField, and otherwise queues the three-argument GetUdfByRelCleanPrice overload for the
        /// full field dictionary and picks udfField out of it.
        /// </summary>
        private static object GetUdfByRelCleanPrice(string code, string price, string date, string udfField)
        {
            string notAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorized != String.Empty)
            {
                return notAuthorized;
            }

            if (string.IsNullOrEmpty(code))
            {
                return ExcelError.ExcelErrorValue;
            }

            if (string.IsNullOrEmpty(price))
            {
                return ExcelError.ExcelErrorValue;
            }
            // Normalized before being used in the key, so the key and the queued request see the
            // same price text.
            price = price.ToDoubleString();

            var dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] @params = { code, price, dateInMySqlFormat };
            PrepareFunctionBeforeExecute(@params);
            
            var cacheKey = code + ";" + price + ";" + dateInMySqlFormat;
            const CacheRegions cacheRegion = CacheRegions.BondByRelCleanPrice;
            object result = null;
            var dataFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            // The field itself must be in the cached dictionary. A dictionary that lacks it sends
            // the call to the queue, even if other fields for the same key are cached.
            if (dataFromCache != null && dataFromCache.ContainsKey(udfField))
            {
                // A present but empty value is a cache hit that answers no data.
                result = string.IsNullOrEmpty(dataFromCache[udfField])
                    ? GetNoDataMessage()
                    : dataFromCache[udfField].ToDouble();
            }
            else
            {
                // udfField, not the method name, is the async function name. With a shared name,
                // every wrapper with equal arguments would attach to one call and receive the
                // first field's value.
                result = ExcelAsyncUtil.Run(udfField, @params, delegate
                {
                    Result queueTask = Queue.AddAndWait(
                        task: new System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>>(
                            () => GetUdfByRelCleanPrice(code, price, dateInMySqlFormat)),
                        cacheKey: string.Empty
                    );

                    // An error-code message replaces any data in the task result.
                    var messageByErrorCode = GetMessageByErrorCodeIfExists(queueTask.Code);
                    if (!String.IsNullOrEmpty(messageByErrorCode))
                    {
                        return messageByErrorCode;
                    }

                    // Only a non-empty value is converted; a missing field or empty text gives the
                    // no-data message.
                    if (queueTask.Data != null && queueTask.Data.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
                    {
                        return dataValue.ToDouble();
                    }

                    return GetNoDataMessage();
                });
            }

            // #N/A here is the pending marker from Run and becomes the fetching message.
            if (result.Equals(ExcelError.ExcelErrorNA))
            {
                return GetFetchingDataMessage();
            }
            PrepareFunctionAfterExecute((result).ToString());
            return result;
        }
        #endregion
    }
}
