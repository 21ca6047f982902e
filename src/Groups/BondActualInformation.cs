using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using ExcelDna.Integration;

using ObneRen.Libs;
using ObneRen.Libs.TaskQueue;
using ObneRen.Libs.TaskQueue.Helpers;

using GalnerelAddIn.Libs;
using ObneRen.Groups.Includes;

namespace ObneRen.Groups
{
    /// <summary>
    /// Every worksheet function in this class follows the same order. It checks authorization,
    /// validates the BondID and prepares, then tries the cache and otherwise runs an async queued
    /// fetch, and finally maps a pending result to the fetching message.
    /// </summary>
    public class BondActualInformation : ObneRen.Groups.Includes.Main
    {
        /// <summary>
        /// maturity date 
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "1")]
        public static object GalnerelMaturityDate([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            // This check comes first, so a refused call returns before any parameter checks, cache
            // lookups or queue work. The message is returned as the cell value.
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelMaturityDate";
            // A BondID that is empty or null gives #VALUE! at once, and it happens before
            // PrepareFunctionBeforeExecute runs.
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            // All BondPropsCurrent functions key the cache by the bare BondID. One fetch of
            // GetUdfBondPropsCurrent can therefore serve maturity, call, put, coupon, nominal,
            // amount, currency and payments for the same bond.
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            // Any key that is present counts as a cache hit, even if its value is empty. An empty
            // value is reported as no data, so an empty field is never fetched again through this
            // path.
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    // A field that is cached but empty means the service has no value, and it is
                    // reported as such rather than as an error.
                    result = GetNoDataMessage();
                }
                else
                {
                    // The field holds a Unix timestamp as a string. If the converted DateTime
                    // fails IsCorrectDateTime, the user gets the no-data message rather than the
                    // date.
                    DateTime dt = Utils.UnixTimeStampToDateTime(resultFromCache[udfField]);
                    if (Utils.IsCorrectDateTime(dt))
                    {
                        result = dt;
                    }
                    else
                    {
                        result = GetNoDataMessage();
                    }
                }
            }
            else
            {
                // ExcelAsyncUtil.Run keys the async call on this method name plus excelParams, so
                // two cells with the same BondID share one pending call. While that call is still
                // pending, Run returns ExcelErrorNA, and the conclusion below turns it into the
                // fetching message.
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    // An error code that maps to a message takes priority over any data. The
                    // message string becomes the cell value as is.
                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    // A returned dictionary that lacks udfField counts as no data, as in the cache
                    // branch.
                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        DateTime dt = Utils.UnixTimeStampToDateTime(dataValue);
                        if (Utils.IsCorrectDateTime(dt)) return dt;
                    }
                    // Data that is missing, empty or holds an invalid date all give the same
                    // no-data message.
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            AuxiliaryMacros.FormatCellAsDate();
            // This line runs for every outcome, including error and no-data messages.
            // result.ToString() turns a date into its DateTime text, not into Excel's date serial.
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }


        /// <summary>
        /// Next call date according to the description from Galnerel
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "2")]
        public static object GalnerelCallDate([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            // An authorization failure returns before any cache or queue work.
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelCallDate";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    // The call date is stored as a Unix timestamp string. Values that fail
                    // IsCorrectDateTime are shown as no data.
                    DateTime dt = Utils.UnixTimeStampToDateTime(resultFromCache[udfField]);
                    if (Utils.IsCorrectDateTime(dt))
                    {
                        result = dt;
                    }
                    else
                    {
                        result = GetNoDataMessage();
                    }
                }
            }
            else
            {
                // This follows the same async pattern as GalnerelMaturityDate. Only udfField and
                // the method name used as the async key are different.
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        DateTime dt = Utils.UnixTimeStampToDateTime(dataValue);
                        if (Utils.IsCorrectDateTime(dt)) return dt;
                    }
                    // A call date that is invalid or absent ends in the no-data message.
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            AuxiliaryMacros.FormatCellAsDate();
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }


        /// <summary>
        /// date of nearest putting
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "3")]
        public static object GalnerelPutDate([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelPutDate";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    // The put date is a Unix timestamp string, and it is checked the same way as
                    // the maturity date.
                    DateTime dt = Utils.UnixTimeStampToDateTime(resultFromCache[udfField]);
                    if (Utils.IsCorrectDateTime(dt))
                    {
                        result = dt;
                    }
                    else
                    {
                        result = GetNoDataMessage();
                    }
                }
            }
            else
            {
                // The put date goes through the same async path under its own method-name key.
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        DateTime dt = Utils.UnixTimeStampToDateTime(dataValue);
                        if (Utils.IsCorrectDateTime(dt)) return dt;
                    }
                    // A put date that is invalid or absent ends in the no-data message.
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            AuxiliaryMacros.FormatCellAsDate();
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }


        /// <summary>
        /// current coupon rate
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "4")]
        public static object GalnerelCurrentCouponRate([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelCurrentCuponRate";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    result = Utils.ToDouble(resultFromCache[udfField]);
                }
            }
            else
            {
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        // This conversion matches the cache branch, so a cache hit and a fresh
                        // fetch produce the same type.
                        return Utils.ToDouble(dataValue);
                    }
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }

        /// <summary>
        /// Nominal by Galnerel
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "17")]
        public static object GalnerelNominal([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelNominal";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    result = Utils.ToDouble(resultFromCache[udfField]);
                }
            }
            else
            {
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        return Utils.ToDouble(dataValue);
                    }
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }

        /// <summary>
        /// Nominal by Galnerel * Price by Galnerel / Coupon by Galnerel
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        /// <param name="date">
        /// Formatted text with date.
        /// </param>
        [ExcelFunction(HelpTopic = "18")]
        public static object GalnerelOutstandingPrincipalAmount(
            [ExcelArgument(Name = "BondID")]string code, 
            [ExcelArgument(Name = "Date", Description = "optional")]string date)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Preparing for function
            const string udfField = "OutstandingNominal";

            // Mandatory parameters from Excell
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            // The price is fixed at 100.0, a relative clean price, and is never taken from the
            // user. It still goes into both excelParams and cacheKey, so the service call and the
            // cache entry stay consistent.
            const string price = "100.0";
            // The optional date is parsed into MySQL text format. If it is empty or cannot be
            // parsed, the current date and time is used instead.
            string dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
            // DateTime.Now is formatted here. If the format includes time, each recalculation can
            // produce a new cacheKey and a new async key, so earlier results are not reused.
            if (String.IsNullOrEmpty(dateInMySqlFormat)) { dateInMySqlFormat = Utils.DateTimeToMySqlFormat(DateTime.Now); }
            object[] excelParams = { code, price, dateInMySqlFormat };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            // The composite key looks like "bd94542;100.0;<date>". The date is part of the key, so
            // each date gets its own cache entry within BondByRelCleanPrice.
            string cacheKey = code + ";" + price + ";" + dateInMySqlFormat;
            // This uses a different region and fetcher from the other functions.
            // OutstandingNominal comes from the price-based request, not from the current bond
            // properties.
            const CacheRegions cacheRegion = CacheRegions.BondByRelCleanPrice;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    result = Utils.ToDouble(resultFromCache[udfField]);
                }
            }
            else
            {
                // excelParams includes price and the resolved date. Requests for the same bond on
                // different dates therefore do not share one pending async call.
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        // The lambda captures dateInMySqlFormat after the default has been filled
                        // in, so the service always receives a concrete date.
                        return GetUdfByRelCleanPrice(code, price, dateInMySqlFormat);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        return Utils.ToDouble(dataValue);
                    }
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            PrepareFunctionAfterExecute(result.ToString());
            return result;

        }


        /// <summary>
        /// Amount by Galnerel
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "19")]
        public static object GalnerelAmount([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelAmount";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    // The amount is returned as a double from the same BondPropsCurrent fetch that
                    // the date functions use.
                    result = Utils.ToDouble(resultFromCache[udfField]);
                }
            }
            else
            {
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        return Utils.ToDouble(dataValue);
                    }
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }

        /// <summary>
        /// FaceValue * Amount
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "20")]
        public static object GalnerelOutstandingFaceValueAmount([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelOutstandingFaceValueAmount";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    // The outstanding face value amount is read directly from the returned field.
                    // It is not computed here from other fields.
                    result = Utils.ToDouble(resultFromCache[udfField]);
                }
            }
            else
            {
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        return Utils.ToDouble(dataValue);
                    }
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            PrepareFunctionAfterExecute(result.ToString());
            return result;

        }


        /// <summary>
        /// Currency by Velvevik
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "31")]
        public static object GalnerelCurrency([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelCurrency";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    // Currency is returned as raw text, with no numeric conversion.
                    result = resultFromCache[udfField];
                }
            }
            else
            {
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        // The string is returned as is, which matches the cache branch.
                        return dataValue;
                    }
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }


        /// <summary>
        /// Number of payments by Galnerel
        /// </summary>
        /// <param name="code">
        /// Bond ID at GalneRel in format bd&lt;ID&gt;, for example, bd94542. 
        /// It is easy to get the ID when point mouse to the name of bond in DES function.
        /// </param>
        [ExcelFunction(HelpTopic = "32")]
        public static object GalnerelPaymentsNumber([ExcelArgument(Name = "BondID")]string code)
        {
            // Security
            var messageSecurity = GetInFunctionWizardOrNotAuthorizedMessage();
            if (messageSecurity != string.Empty) return messageSecurity;

            // Mandatory parameters from Excell
            const string udfField = "GalnerelPaymentsNumber";
            if (String.IsNullOrEmpty(code)) { return ExcelError.ExcelErrorValue; }
            object[] excelParams = { code };

            // Common preparations
            PrepareFunctionBeforeExecute(excelParams);
            string cacheKey = code;
            const CacheRegions cacheRegion = CacheRegions.BondPropsCurrent;

            // Try to get from chache and calculate
            object result = null;
            Dictionary<string, string> resultFromCache = GetDataFromCacheIfExists(cacheKey, cacheRegion);
            if (resultFromCache != null && resultFromCache.ContainsKey(udfField))
            {
                if (String.IsNullOrEmpty(resultFromCache[udfField]))
                {
                    result = GetNoDataMessage();
                }
                else
                {
                    // The number of payments comes back as a double, since Excel has no separate
                    // integer type.
                    result = Utils.ToDouble(resultFromCache[udfField]);
                }
            }
            else
            {
                result = ExcelAsyncUtil.Run(System.Reflection.MethodBase.GetCurrentMethod().Name, excelParams, delegate
                {
                    // It will lock calling thread until we have result
                    Result taskResult = Queue.AddAndWait(new Task<Dictionary<string, string>>(delegate()
                    {
                        return GetUdfBondPropsCurrent(code);
                    }), cacheKey);

                    string resultStr = GetMessageByErrorCodeIfExists(taskResult.Code);
                    if (!String.IsNullOrEmpty(resultStr)) { return resultStr; }

                    if (taskResult.Data != null && taskResult.Data.TryGetValue(udfField, out var dataValue) && !String.IsNullOrEmpty(dataValue))
                    {
                        return Utils.ToDouble(dataValue);
                    }
                    return GetNoDataMessage();
                });
            }

            // Common conclusion
            if (result.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
            // Actions after function executing
            PrepareFunctionAfterExecute(result.ToString());
            return result;
        }

    }
}
