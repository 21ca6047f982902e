/*
 * Shared base for Excel worksheet functions that fetch data over REST. CallRestFunction first
 * looks in a process-wide MemoryCache under the cache key joined with a region name. On a miss it
 * hands GetRESTFuncResult to ExcelAsyncUtil.Run, and that method runs the fetch through
 * Queue.AddAndWait and caches any non-empty dictionary for CacheTime minutes. Batched calls use
 * CallRestPackageFunction instead: it takes a ready PackageRequest answer if there is one,
 * otherwise it queues the request and waits, and CheckPackageResponse maps the response. Failures
 * reach the cell as translated message strings rather than Excel errors. PrepareData turns
 * response objects into the cached string dictionaries, and the FormatCellAs helpers choose a cell
 * format from the result's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

using ExcelDna.Integration;

using GalnerelAddIn;
using GalnerelAddIn.I18N;
using GalnerelAddIn.Libs;
using GalnerelAddIn.REST.Helpers;

using ObneRen.Libs;
using ObneRen.Libs.TaskQueue;
using ObneRen.Libs.TaskQueue.Helpers;

namespace ObneRen.Groups
{
    // Названия областей кэша, в которые будут записываться данные
    public enum CacheRegions
    {
        /// <summary>
        /// Each region name is appended to the cache key after a semicolon, so one cacheKey used in
        /// two regions gives two separate cache entries.
        /// </summary>
        BondByRelCleanPrice,
        BondsCleanPriceCalcYTM,
        BondsCleanPriceCalcYTP,
        BondFind,
        BondPropsOnDate,
        BondPropsCurrent,
        BondTsq,
        BondTsqRt,
        Emitents,
        Emissions,
        ETF,
        ETFShareClass,
        FinReports,
        IndexInfo,
        IndexMeasure,
        IndexValue,
        MutualFundsQuotesOnDate,
        StockTradingsFull,
        StockLastPrice,
        StockFindItem,
        TradingGrounds,
        /// <summary>
        /// For this value the cache helpers leave the key bare with no ";region" suffix, but
        /// GetRESTFuncResult still appends it to the queue key.
        /// </summary>
        WithoutRegion,
    }
}

namespace ObneRen.Groups.Includes
{
    /// <summary>
    /// All members are static and the constructor is protected, so only derived classes can create
    /// an instance.
    /// </summary>
    public class Main
    {
        /// <summary>
        /// Used as an absolute expiry counted from DateTime.Now when an entry is added; reading an
        /// entry does not extend it.
        /// </summary>
        protected const int CacheTime = 60; // Таймаут кэширования полученых данных в минутах
        protected const int ConnectionTimeout = 15000; // Таймаут ожидания ответа сервера в миллисекундах
        protected const int DEFAULT_TRADING_FLOOR_ID = 4; // По умолчанию используем с торговой площадки ММВБ
        /// <summary>
        /// The dictionary is fetched from Com.Utils again on every access, not stored.
        /// </summary>
        protected static Dictionary I18NDictionary => Com.Utils.GetInstance().GetDictionaryInstance("Functions");
        /// <summary>
        /// MemoryCache.Default is one instance for the whole process, so keys from all derived
        /// functions share one space and must not collide.
        /// </summary>
        private static readonly ObjectCache _cache = MemoryCache.Default; // Общий кэш для всех UDF

        protected Main()
        {
        }

        /// <summary>
        /// Logs the call and, when present, its parameters joined with ", " using each element's
        /// string form.
        /// </summary>
        protected static void LogFunctionDataBeforeExecute(object[] parameters = null)
        {
            // Debug: при запуске UDF
            Logger.Instance.Debug("Вызвана функция", "UDF Start", 1);

            if (parameters != null && parameters.Length > 0)
            {
                // Debug: передаваемые параметры
                Logger.Instance.Debug(string.Join(", ", parameters), "UDF Parameters");
            }
        }

        /// <summary>
        /// The result line is written only for a non-empty string, so callers that pass nothing log
        /// just the finish entry.
        /// </summary>
        protected static void LogFunctionDataAfterExecute(string udfResult = "")
        {
            if (!string.IsNullOrEmpty(udfResult))
            {
                // Debug: результат для возвращаемого значения
                Logger.Instance.Debug("Результат: " + udfResult, "UDF Result");
            }

            // Debug: функция отработала
            Logger.Instance.Debug("Функция отработала", "UDF Finish");
        }

        /// <summary>
        /// Returns an empty string when the function may proceed, and callers treat any other value
        /// as text to show. The wizard check comes first, so while the Insert Function dialog is
        /// open the wizard message wins even for an unauthorized user.
        /// </summary>
        protected static string GetInFunctionWizardOrNotAuthorizedMessage()
        {
            if (ExcelDnaUtil.IsInFunctionWizard())
            {
                return GetInFunctionWizardMessage();
            }

            return !Com.Utils.GetInstance().IsAuthorized() ? GetNotAuthorizedMessage() : string.Empty;
        }
        
        protected static string GetNotAuthorizedMessage()
        {
            return I18NDictionary.GetTranslation("user_not_authorized");
        }

        protected static string GetInFunctionWizardMessage()
        {
            return I18NDictionary.GetTranslation("in_function_wizard");
        }

        /// <summary>
        /// Unlike the plain message getters, this one and GetErrorMessage also write a debug entry
        /// each time they are called.
        /// </summary>
        protected static string GetTimeoutMessage()
        {
            // Debug: таймаут запроса/отработки запроса
            Logger.Instance.Debug("Время на получение данных истекло", "UDF Timeout");
            return I18NDictionary.GetTranslation("timeout");
        }

        protected static string GetErrorMessage()
        {
            // Debug: ошибка при запросе/отработки запроса
            Logger.Instance.Debug("Ошибка при получении данных", "UDF Error");
            return I18NDictionary.GetTranslation("error");
        }

        protected static string GetNoDataMessage()
        {
            return I18NDictionary.GetTranslation("no_data");
        }
        
        protected static string GetFetchingDataMessage()
        {
            return I18NDictionary.GetTranslation("fetching_data");
        }

        /// <summary>
        /// Success maps to an empty string and every other code maps to a message, so callers test
        /// for non-empty to detect failure. Any code not listed falls back to the error text.
        /// </summary>
        protected static string GetMessageByErrorCodeIfExists(Queue.ResultCodes code)
        {
            switch (code)
            {
                case Queue.ResultCodes.Error:
                    return GetErrorMessage();

                case Queue.ResultCodes.Timeout:
                    return GetTimeoutMessage();

                case Queue.ResultCodes.Success:
                    return string.Empty;

                default:
                    return GetErrorMessage();
            }
        }

        /// <summary>
        /// Example: cacheKey "abc" in region StockLastPrice becomes "abc;StockLastPrice", while
        /// with WithoutRegion the key stays "abc".
        /// </summary>
        protected static bool IsDataExistsInCache(string cacheKey, CacheRegions cacheRegionName = CacheRegions.WithoutRegion)
        {
            string fullKey = cacheRegionName == CacheRegions.WithoutRegion ? cacheKey : $"{cacheKey};{cacheRegionName}";
            return _cache.Contains(fullKey);
        }

        // Метод возвращает данные из кэша по ключу, если записи не существует то возвращает null
        protected static Dictionary<string, string> GetDataFromCacheIfExists(
            string cacheKey,
            CacheRegions cacheRegionName = CacheRegions.WithoutRegion)
        {
            // Contains and Get are two lookups, and an entry can expire between them, which is why
            // the null check below is still needed.
            if (IsDataExistsInCache(cacheKey, cacheRegionName))
            {
                string fullKey = cacheRegionName == CacheRegions.WithoutRegion ? cacheKey : $"{cacheKey};{cacheRegionName}";

                // Достаем данные из кэша
                Dictionary<string, string> item = (Dictionary<string, string>)_cache.Get(fullKey);

                if (item != null)
                {
                    // Debug: данные взяты из кэша
                    Logger.Instance.Debug("Взято из кэша", "UDF");

                    return item;
                }
            }

            return null;
        }

        // Метод возвращает результат из кэша по ключу а также значение по ключу
        // если записи не существует то возвращает false
        protected static bool GetDataFromCacheIfExists(
            string cacheKey,
            CacheRegions cacheRegionName,
            string key,
            out string cacheValue)
        {
            Dictionary<string, string> cacheData = GetDataFromCacheIfExists(cacheKey, cacheRegionName);
            // A missing key and an empty value both count as absent; cacheValue then holds the
            // no-data text, so the caller can show it directly either way.
            if (cacheData != null && cacheData.TryGetValue(key, out string _cacheValue) && !string.IsNullOrEmpty(_cacheValue))
            {
                cacheValue = _cacheValue;
                return true;
            }

            cacheValue = GetNoDataMessage();
            return false;
        }

        // Метод добавляет данные в кэш
        protected static void AddDataToCache(
            string cacheKey,
            Dictionary<string, string> data,
            CacheRegions cacheRegionName = CacheRegions.WithoutRegion)
        {
            // ObjectCache.Add does not replace an existing entry, so the old one is removed first;
            // otherwise the new data would be dropped and the old expiry kept.
            if (IsDataExistsInCache(cacheKey, cacheRegionName))
            {
                _cache.Remove(cacheRegionName == CacheRegions.WithoutRegion ? cacheKey : $"{cacheKey};{cacheRegionName}");
            }

            // Записываем новое значение
            _cache.Add(
                cacheRegionName == CacheRegions.WithoutRegion ? cacheKey : $"{cacheKey};{cacheRegionName}",
                data,
                DateTime.Now.AddMinutes(CacheTime)
            );
        }

        /// <summary>
        /// Returns a cached value when it can, otherwise the Excel-DNA async result. An empty
        /// cacheKey skips the cache entirely. When a cache entry exists but none of the requested
        /// fields has a value, the no-data text is returned and no new fetch is made.
        /// </summary>
        protected static object CallRestFunction(
            string callerName,
            object[] parameters,
            string cacheKey,
            CacheRegions cacheRegionName,
            string udfField,
            Func<Dictionary<string, string>> funcREST,
            Func<string, object> funcConvert = null)
        {
            LogFunctionDataBeforeExecute(parameters);

            object udfResult = null;

            if (!string.IsNullOrEmpty(cacheKey))
            {
                Dictionary<string, string> cache = GetDataFromCacheIfExists(cacheKey, cacheRegionName);
                if (cache != null)
                {
                    // With no udfField the whole dictionary is returned, but an empty one leaves
                    // udfResult null so that a fresh fetch runs.
                    if (string.IsNullOrEmpty(udfField))
                    {
                        if (cache.Count > 0)
                        {
                            udfResult = cache;
                        }
                    }
                    else
                    {
                        // udfField может содержать несколько полей, записанных через |
                        // поля следует проверять по очереди до первого найденного
                        udfResult = GetNoDataMessage();

                        // Example: udfField "a|b" with cache {a:"", b:"5"}: "a" is blank, so "5"
                        // from "b" is passed through funcConvert.
                        string[] udfFields = udfField.Split('|');
                        foreach (string field in udfFields)
                        {
                            if (cache.TryGetValue(field, out string _val) && !string.IsNullOrWhiteSpace(_val))
                            {
                                udfResult = funcConvert != null ? funcConvert(_val) : _val;
                                break;
                            }
                        }
                    }
                }
            }

            if (udfResult == null)
            {
                // callerName together with parameters identifies the async call, so recalculating
                // the same cell with the same arguments finds the same pending call instead of
                // starting a new one.
                udfResult = ExcelAsyncUtil.Run(callerName, parameters, () => GetRESTFuncResult(cacheKey, cacheRegionName, udfField, funcREST, funcConvert));
            }

            // Почему-то очень часто некорректно заполняется в первый момент UDF, из за этого позже ячейка заполняется пустыми значениями
            if (udfResult.Equals(ExcelError.ExcelErrorNA))
            {
                // ExcelAsyncUtil.Run gives #N/A while the work is still running; the fetching-data
                // text is shown in its place until the real result replaces it.
                return GetFetchingDataMessage();
            }

            // Debug: заполняем результат для Debug: результат вывода UDF в лог Debug (только для UDF с единственным возвращаемым значением)
            LogFunctionDataAfterExecute(udfResult.ToString());

            return udfResult;
        }

        /// <summary>
        /// If PackageRequest already holds an answer for cacheKey, it is returned in the same call
        /// without going async. Otherwise the request is queued and the wait runs under an async
        /// identity made of restFunctionName, cacheKey and parameters.
        /// </summary>
        protected static object CallRestPackageFunction(
            string callerName,
            string restFunctionName,
            object[] parameters,
            string cacheKey,
            Func<string, object> funcConvert = null,
            bool resultCanBeNull = false)
        {
            //Пытаемся получить данные из кэша для пакетного запроса в том же потоке
            PackageResponseOperation response = PackageRequest.GetDataNow(cacheKey);
            // A ready answer goes through the same CheckPackageResponse mapping as one that
            // arrives after waiting.
            if (response != null)
            {
                //Если данные в кэше есть, то нет необходимости ждать выполнения пакетного запроса в потоке async     
                return CheckPackageResponse(response, funcConvert, resultCanBeNull);
            }

            PackageRequestOperation operation = PackageRequest.AddToQueue(restFunctionName, cacheKey, parameters);
            // The result can be null here when resultCanBeNull is set, which is why the #N/A test
            // below checks for null first.
            object udfResult = ExcelAsyncUtil.Run(callerName, new object[] { restFunctionName, cacheKey, parameters }, () => GetRESTPackageFuncResult(operation, funcConvert, resultCanBeNull));

            // Почему-то очень часто некорректно заполняется в первый момент UDF, из за этого позже ячейка заполняется пустыми значениями
            if (udfResult != null && udfResult.Equals(ExcelError.ExcelErrorNA))
            {
                return GetFetchingDataMessage();
            }

            return udfResult;
        }

        /// <summary>
        /// Checks run in order: a failure code, then a Reject text, then an empty Resolve, and only
        /// after that the conversion. A timeout shows the timeout text, while Error and unknown
        /// codes show no-data; they still write the error debug entry because
        /// GetMessageByErrorCodeIfExists is called.
        /// </summary>
        private static object CheckPackageResponse(PackageResponseOperation response, Func<string, object> funcConvert = null, bool resultCanBeNull = false)
        {
            // Если был Timeout, то возвращаем Timeout
            string responseError = GetMessageByErrorCodeIfExists(response.Code);
            if (!string.IsNullOrEmpty(responseError))
            {
                if (response.Code == Queue.ResultCodes.Timeout)
                {
                    return responseError;
                }

                return GetNoDataMessage();
            }

            //Возвращаем сообщение для события Reject
            if (!string.IsNullOrEmpty(response.Reject))
            {
                return GetNoDataMessage();
            }

            // An empty Resolve gives null only when the caller allows it, and the no-data text
            // otherwise.
            if (string.IsNullOrEmpty(response.Resolve))
            {
                // Если задано resultCanBeNull, то возвращаем null
                if (!resultCanBeNull)
                {
                    return GetNoDataMessage();
                }

                return null;
            }

            //Возвращаем сообщение для события Resolved
            if (funcConvert == null)
            {
                return response.Resolve;
            }

            return funcConvert(response.Resolve);
        }

        /// <summary>
        /// Runs on the async path: it wraps funcREST in an unstarted Task and passes it to
        /// Queue.AddAndWait under the key "cacheKey;region". That key always has the suffix, even
        /// for WithoutRegion. It then caches the dictionary and picks the first non-blank field
        /// from the '|' list. A null result or all-blank fields give the no-data text.
        /// </summary>
        protected static object GetRESTFuncResult(
            string cacheKey,
            CacheRegions cacheRegionName,
            string udfField,
            Func<Dictionary<string, string>> funcREST,
            Func<string, object> funcConvert = null)
        {
            Result result = Queue.AddAndWait(new System.Threading.Tasks.Task<object>(funcREST), $"{cacheKey};{cacheRegionName}");
            if (result != null)
            {
                //Если был Timeout, то возвращаем Timeout
                string resultError = GetMessageByErrorCodeIfExists(result.Code);
                if (!string.IsNullOrEmpty(resultError))
                {
                    return resultError;
                }

                //Приводим Data к словарю
                if (result.Data != null)
                {
                    Dictionary<string, string> data = result.Data as Dictionary<string, string>;
                    // Only non-empty dictionaries are cached, so an empty answer is requested
                    // again on the next call.
                    if (data.Count > 0)
                    {
                        AddDataToCache(cacheKey: cacheKey, data: data, cacheRegionName: cacheRegionName);
                    }

                    if (string.IsNullOrEmpty(udfField))
                    {
                        // With no udfField the whole Data object is returned, even when it is
                        // empty and was not cached.
                        return result.Data;
                    }

                    // udfField может содержать несколько полей, записанных через |
                    // поля следует проверять по очереди до первого найденного
                    string[] udfFields = udfField.Split('|');
                    foreach (string field in udfFields)
                    {
                        if (data.TryGetValue(field, out string val) && !string.IsNullOrWhiteSpace(val))
                        {
                            return funcConvert == null ? val : funcConvert(val);
                        }
                    }
                }
            }

            return GetNoDataMessage();
        }

        protected static object GetRESTPackageFuncResult(PackageRequestOperation operation, Func<string, object> funcConvert = null, bool resultCanBeNull = false)
        {
            // The outcome depends entirely on WaitResult; a null response gives the no-data text.
            PackageResponseOperation response = PackageRequest.WaitResult(operation);
            if (response != null)
            {
                return CheckPackageResponse(response, funcConvert, resultCanBeNull);
            }

            return GetNoDataMessage();
        }

        /// <summary>
        /// Example: 0, 0.0 or double.Epsilon (the smallest positive double) become the no-data
        /// text, and every other value or type passes through unchanged. Combined with
        /// ConvertResultToDouble, which returns 0 when parsing fails, this also turns unparseable
        /// input into no-data.
        /// </summary>
        protected static object ShowNoDataIfZero(object data)
        {
            switch (data)
            {
                case int i when i == 0:
                case double d when d == 0 || d == double.Epsilon:
                    return GetNoDataMessage();

                default:
                    return data;
            }
        }

        protected static void FormatCellAsDefault()
        {
            AuxiliaryMacros.FormatCellAsDefault();
        }

        // Формат ячейки "Числовой" (с разделением, у которого 2 знака после запятой)
        protected static void FormatCellAsNumeric(object value)
        {
            // A null value leaves the cell's current format untouched.
            if (value == null)
            {
                return;
            }

            switch (value)
            {
                case double _val:
                    // Example: 12.5 % 1 is 0.5, so it gets the two-decimal format; 12.0 % 1 is 0,
                    // so it gets the integer format. A boxed int is not a double and falls to the
                    // default format.
                    if (_val % 1 != 0)
                    {
                        AuxiliaryMacros.FormatCellAsNumeric();
                    }
                    else
                    {
                        AuxiliaryMacros.FormatCellAsIntNumeric();
                    }

                    break;

                default:
                    AuxiliaryMacros.FormatCellAsDefault();
                    break;
            }
        }

        // Формат ячейки "Числовой" без дробной части
        protected static void FormatCellAsIntNumeric(object value)
        {
            if (value == null)
            {
                return;
            }

            switch (value)
            {
                // Doubles get the integer format too, so 3.7 is displayed without its fraction
                // while the stored value stays 3.7.
                case int _val:
                case double _double:
                    AuxiliaryMacros.FormatCellAsIntNumeric();
                    break;

                default:
                    AuxiliaryMacros.FormatCellAsDefault();
                    break;
            }
        }

        // Формат ячейки "Процентный" 
        protected static void FormatCellAsPercent(object value)
        {
            if (value == null)
            {
                return;
            }

            switch (value)
            {
                // Only numbers get the percent format; a message string returned in place of a
                // value gets the default format.
                case double _:
                case int _:
                    AuxiliaryMacros.FormatCellAsPercent();
                    break;

                default:
                    AuxiliaryMacros.FormatCellAsDefault();
                    break;
            }
        }

        // Формат ячейки "Дата"
        protected static void FormatCellAsDateTime(object value)
        {
            if (value == null)
            {
                return;
            }

            switch (value)
            {
                // A DateTime that Utils.IsCorrectDateTime rejects is formatted as default rather
                // than as a date.
                case DateTime dt when Utils.IsCorrectDateTime(dt):
                    AuxiliaryMacros.FormatCellAsDate();
                    break;

                default:
                    AuxiliaryMacros.FormatCellAsDefault();
                    break;
            }
        }

        protected static object ConvertResultToDouble(string value)
        {
            // A parse failure yields 0 rather than a message, so callers wanting no-data for that
            // case pass the result through ShowNoDataIfZero.
            return Utils.TryConvertToDouble(value, out double val) ? val : 0d;
        }

        protected static object ConvertResultToInt(string value)
        {
            // int.TryParse accepts only whole numbers in the current culture, so "12.5" or ""
            // gives the no-data text.
            if (int.TryParse(value, out int val))
            {
                return val;
            }

            return GetNoDataMessage();
        }

        protected static object ConvertResultToDateTime(string value)
        {
            DateTime val = Utils.UnixTimeStampToDateTime(value);
            // The input is read as a Unix timestamp; blank input gives no-data whatever the
            // conversion returned, and so does a date that IsCorrectDateTime rejects.
            if (!string.IsNullOrWhiteSpace(value) && Utils.IsCorrectDateTime(val))
            {
                return val;
            }

            return GetNoDataMessage();
        }

        /// <summary>
        /// Only the first item is used. An empty body, or a list with no items (null is passed on),
        /// ends as an empty dictionary.
        /// </summary>
        protected static Dictionary<string, string> PrepareData(Response resultUdfData, List<string> fields = null)
        {
            if (resultUdfData == null || resultUdfData.response == null || string.IsNullOrEmpty(resultUdfData.response.body))
            {
                return new Dictionary<string, string>();
            }

            List<Dictionary<string, string>> items = resultUdfData.response.items;
            return PrepareData(items != null && items.Count > 0 ?
                items[0] : null, fields);
        }

        /// <summary>
        /// Values arrive as dynamic and are stored as their string form, with null becoming "",
        /// before the shared field selection runs.
        /// </summary>
        protected static Dictionary<string, string> PrepareData(ResponseObj resultUdfData, List<string> fields = null)
        {
            if (resultUdfData == null || resultUdfData.response == null || string.IsNullOrEmpty(resultUdfData.response.body))
            {
                return new Dictionary<string, string>();
            }

            List<Dictionary<string, dynamic>> items = resultUdfData.response.items;
            Dictionary<string, string> item = new Dictionary<string, string>();

            if (items != null && items.Count > 0)
            {
                foreach (KeyValuePair<string, dynamic> keyValue in items[0])
                {
                    item.Add(keyValue.Key, keyValue.Value == null ? string.Empty : keyValue.Value.ToString());
                }
            }

            return PrepareData(item, fields);
        }

        protected static Dictionary<string, string> PrepareData(ResponseAssoc resultUdfData, List<string> fields = null)
        {
            if (resultUdfData == null || resultUdfData.response == null || string.IsNullOrEmpty(resultUdfData.response.body))
            {
                return new Dictionary<string, string>();
            }

            return PrepareData(resultUdfData.response.items, fields);
        }

        /// <summary>
        /// With a field list the result has exactly those keys, using "" for missing ones: fields
        /// [a,b] over {a:"1"} gives {a:"1", b:""}. A field listed twice makes Add throw. Without a
        /// field list, non-empty data is returned as the same instance, not a copy.
        /// </summary>
        protected static Dictionary<string, string> PrepareData(Dictionary<string, string> data, List<string> fields = null)
        {
            Dictionary<string, string> cacheData = new Dictionary<string, string>();
            if (data != null)
            {
                if (fields != null && fields.Count > 0)
                {
                    // Если есть список полей выбираем их
                    foreach (string field in fields)
                    {
                        string val = data.TryGetValue(field, out string _val) ? _val : string.Empty;
                        cacheData.Add(field, val);
                    }
                }
                else
                {
                    // Если нет запрошенных полей то выбираем все поля
                    if (data.Count == 0)
                    {
                        // The "empty" marker makes the dictionary non-empty, so GetRESTFuncResult
                        // caches an empty answer instead of fetching it again on every call.
                        cacheData.Add("empty", "true");
                    }
                    else
                    {
                        cacheData = data;
                    }
                }
            }

            return cacheData;
        }
    }
}
