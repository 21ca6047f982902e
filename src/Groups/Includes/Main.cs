using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using ObneRen.Libs.TaskQueue;
using ExcelDna.Integration;
using GalnerelAddIn.Libs;
using Com = ObneRen.Libs.Com.Utils;
using static ObneRen.Libs.TaskQueue.Queue;
using GalnerelAddIn.Localization;

namespace ObneRen.Groups.Includes
{
    public class Main
    {
        #region Static Vars
        /// <summary>
        /// Default lifetime in minutes, applied with AddMinutes.
        /// </summary>
        protected const double CACHE_TIME = 60;
        protected const int    CONNECTION_TIMEOUT            = 15000;
        protected const int    DEFAULT_TRADING_FLOOR_ID      = 4;
        /// <summary>
        /// Both are resolved on every access, so a language change applies to the next translation.
        /// </summary>
        protected static LocalizationLibrary LocalizationLibrary => Com.GetInstance().GetLocalizationLibraryInstance("Functions");
        protected static ELanguage           Language            => Com.GetInstance().GetLanguage();
        private   static readonly MemoryCache _cache             = MemoryCache.Default;
        #endregion

        protected Main()
        {
        }



        #region Service
        /// <summary>
        /// Очистка кэша
        /// </summary>
        internal static void ClearCache()
        {
            if (_cache != null)
            {
                // Keys are copied to a list before removal so the cache is not changed while it is
                // being enumerated. MemoryCache.Default is process-wide, so every entry in it is
                // cleared.
                foreach (var key in _cache.Select(s => s.Key).ToList())
                    _cache.Remove(key);
            }
            // The package request store is cleared as well, so both single and batched calls fetch
            // fresh data.
            PackageRequest.ClearCache();
        }

        /// <summary>
        /// Получить данные из кэша по ключу
        /// </summary>
        /// <param name="cacheKey">Ключ</param>
        /// <param name="cacheRegionName">Категория</param>
        /// <returns></returns>
        protected static Dictionary<string, string> GetDataFromCacheIfExists(string cacheKey, ECacheRegion cacheRegionName = ECacheRegion.WithoutRegion)
        {
            // Must match the key built in AddDataToCache, "Region/key", for example
            // "BondFind/abc".
            var key = $"{cacheRegionName}/{cacheKey}";

            if (_cache.Contains(key))
            {
                var res = (Dictionary<string, string>)_cache.Get(key);
                // The entry may expire between Contains and Get, which yields null.
                if (res != null)
                {
                    Com.GetInstance().LogDebug("Взято из кэша", "UDF");
                    return res;
                }
            }

            return null;
        }

        /// <summary>
        /// Добавить в кэш
        /// </summary>
        /// <param name="cacheKey">Ключ</param>
        /// <param name="data">Данные для кэширования</param>
        /// <param name="cacheRegionName">Категория</param>
        /// <param name="cacheLifeTime">Количество секунд в кэш. Если пусто, то берётся дефолтная жизнь кэша</param>
        protected static void AddDataToCache(string cacheKey, Dictionary<string, string> data, ECacheRegion cacheRegionName = ECacheRegion.WithoutRegion, float? cacheLifeTime = null)
        {
            var key = $"{cacheRegionName}/{cacheKey}";

            // MemoryCache.Add does not overwrite an existing key, so the old entry is removed
            // first to let fresh data replace it.
            if (_cache.Contains(key))
                _cache.Remove(key);

            // cacheLifeTime is in seconds but CACHE_TIME is in minutes. For example, 30 expires
            // after 30 s, while null expires after 60 minutes.
            var absoluteExpiration = cacheLifeTime != null && cacheLifeTime.HasValue ? DateTime.Now.AddSeconds(cacheLifeTime.Value) : DateTime.Now.AddMinutes(CACHE_TIME);

            _cache.Add(key, data, absoluteExpiration);
        }

        /// <summary>
        /// Лог в функции перед её выполнением
        /// </summary>
        /// <param name="parameters"></param>
        protected static void LogFunctionDataBeforeExecute(object[] parameters = null)
        {
            Com.GetInstance().LogDebug("Вызвана функция", "UDF Start");
            if (parameters != null && parameters.Length > 0)
                Com.GetInstance().LogDebug(string.Join(", ", parameters), "UDF Parameters");
        }

        /// <summary>
        /// Лог в функции после её выполнения
        /// </summary>
        protected static void LogFunctionDataAfterExecute(string udfResult = "")
        {
            if (!string.IsNullOrEmpty(udfResult))
                Com.GetInstance().LogDebug("Результат: " + udfResult, "UDF Result");

            Com.GetInstance().LogDebug("Функция отработала", "UDF Finish");
        }
        #endregion




        #region Run and Results
        /// <summary>
        /// Вызов и отслеживание выполнения REST функции
        /// </summary>
        /// <param name="func">REST функция</param>
        /// <param name="funcConvert">Функция форматирования к нужому типу (задается в конкретной UDF)</param>
        /// <param name="funcFormat">Функция форматирования ячейки (задается в конкретной UDF)</param>
        /// <returns></returns>
        protected static RestFuncResult RunRest(Func<RestFuncResult> func, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            // The wizard and sign-in checks run before func, so no request is made while the
            // wizard is open or the user is signed out.
            if (CheckFunctionWizardOrNotAuthorized(out RestFuncResult errorOut))
                return errorOut;

            var result = func();
            ConvertAndFormatResult(ref result, funcConvert, funcFormat);

            return result;
        }

        /// <summary>
        /// Вызов REST функции для одиночной отправки
        /// </summary>
        protected static RestFuncResult CallRestFunction(string callerName, object[] parameters, string cacheKey, ECacheRegion cacheRegionName, string udfField, Func<Dictionary<string, string>> funcREST, float? cacheLifeTime = null)
        {
            LogFunctionDataBeforeExecute(parameters);

            // пробуем взять из кеша
            object res = null;
            if (!string.IsNullOrEmpty(cacheKey))
            {
                var cacheData = GetDataFromCacheIfExists(cacheKey, cacheRegionName);
                if (cacheData != null)
                {
                    if (string.IsNullOrEmpty(udfField))
                    {
                        // An empty cached dictionary is not treated as a hit, so the request runs
                        // again.
                        if (cacheData.Count > 0)
                            res = cacheData;
                    }
                    else
                    {
                        // udfField may list alternatives separated by '|', and the first non-blank
                        // one wins. With "last|close", a blank "last" yields "close".
                        var fields = udfField.Split('|');
                        foreach (var field in fields)
                        {
                            if (cacheData.TryGetValue(field, out string val) && !string.IsNullOrWhiteSpace(val))
                            {
                                res = val;
                                break;
                            }
                        }
                    }
                }
            }

            // если результат не был получен из кэша, то запускаем в работу
            if (res == null)
            {
                // async call
                res = ExcelAsyncUtil.Run(callerName, parameters, () => GetRESTFuncResult(cacheKey, cacheRegionName, udfField, funcREST, cacheLifeTime));
            }

            // не получили данные
            if (res.Equals(ExcelError.ExcelErrorNA))
                return new RestFuncResult(ERestFuncStatus.FetchingData);

            LogFunctionDataAfterExecute(res.ToString());

            // The async path already gives a RestFuncResult; only a cached value is wrapped.
            return res is RestFuncResult asyncResult ? asyncResult : new RestFuncResult(ERestFuncStatus.HasData, res);
        }

        /// <summary>
        /// Вызов REST функции для пакетной отправки или получение кэшированного результата
        /// </summary>
        protected static RestFuncResult CallRestPackageFunction(string callerName, string restFunctionName, object[] parameters, string cacheKey, TimeSpan? cacheLifeTime = null, bool resultCanBeNull = false)
        {
            // попытка взять готовый результат
            var data = PackageRequest.GetDataNow(cacheKey);
            if (data != null)
            {
                // A stored result with a non-success code is not returned; the request is queued
                // again below and the fresh answer is awaited.
                if (data.Value.Code == ResultCodes.Success)
                    return ConvertToRestFuncResult(data.Value, resultCanBeNull);
                data = null;
            }

            // попытка запуска асинхронной задачи
            PackageRequest.AddToQueue(restFunctionName, cacheKey, cacheLifeTime, parameters);
            // The topic joins caller, function name and cache key, so calls that share caller and
            // parameters but differ in function or key get separate async results.
            var asyncResult = ExcelAsyncUtil.Run(callerName + "|" + restFunctionName + "|" + cacheKey, parameters, () =>
            {
                // ждём выполнения операции, так как Excel не дожидается результата в ExcelAsyncUtil.Run, возвращаем исходное значение "Загрузка данных"
                while (data == null)
                {
                    // Polls every 10 ms on the async worker thread. The loop ends only once
                    // PackageRequest holds a result for cacheKey.
                    System.Threading.Thread.Sleep(10);
                    data = PackageRequest.GetDataNow(cacheKey); 
                }
                return ConvertToRestFuncResult(data.Value, resultCanBeNull);
            });

            // ExcelAsyncUtil.Run returns #N/A while the task is still running. The cell then shows
            // the fetching state until Excel recalculates with the result.
            if (asyncResult.Equals(ExcelError.ExcelErrorNA))
                return new RestFuncResult(ERestFuncStatus.FetchingData);

            // The cast holds because the async lambda above always returns a RestFuncResult.
            return (RestFuncResult)asyncResult;
        }

        /// <summary>
        /// Получить результат работы REST функции
        /// </summary>
        protected static RestFuncResult GetRESTFuncResult(string cacheKey, ECacheRegion cacheRegionName, string udfField, Func<Dictionary<string, string>> funcREST, float? cacheLifeTime = null)
        {
            bool useCustomTime = cacheLifeTime != null && cacheLifeTime.HasValue;
            // The key string is passed only when no custom lifetime is given; with a custom
            // lifetime the second argument is null.
            var res = Queue.AddAndWait(new Task<object>(funcREST), useCustomTime ? null : $"{cacheKey};{cacheRegionName}");
			// может вернуть null при неотработавших функциях, когда в фиксированном интервале времени нет функций на завершение (ExcelAsyncUtil)
			if (res == null || res.Data == null)
                return new RestFuncResult(ERestFuncStatus.NoData);

            var restStatus = ConvertToRestFuncStatus(res.Code);
            if (restStatus != ERestFuncStatus.HasData)
                return new RestFuncResult(restStatus);

            var data = res.Data as Dictionary<string, string>;
            // Empty results are not cached, so the next call asks the service again.
            if (data.Count > 0)
                AddDataToCache(cacheKey, data, cacheRegionName, cacheLifeTime);

            if (string.IsNullOrEmpty(udfField))
                return new RestFuncResult(ERestFuncStatus.HasData, res.Data);

            var fields = udfField.Split('|');
            foreach (var field in fields)
            {
                // Same '|' fallback rule as the cache lookup in CallRestFunction: first non-blank
                // field wins, otherwise NoData.
                if (data.TryGetValue(field, out string val) && !string.IsNullOrWhiteSpace(val))
                    return new RestFuncResult(ERestFuncStatus.HasData, val);
            }

            return new RestFuncResult(ERestFuncStatus.NoData);
        }

        /// <summary>
        /// Вывод результата в ячейку Excel. Если результат возвращает сообщение, к примеру НЕТ ДАННЫХ, ТАЙМАУТ и т.п., то берём перевод этой ошибки из словаря.
        /// </summary>
        /// <param name="zeroIsCorrect">Для определенных REST функций неправильной считаем ли 0 возвращать как результат UDF</param>
        /// <returns></returns>
        protected static object SendResultToExcel(RestFuncResult result, bool zeroIsCorrect = true)
        {
            // Excel errors are passed through untranslated so the cell shows the native error.
            if (result.Status == ERestFuncStatus.ExcelError)
                return result.Value;

            if (result.HasErrorMessage())
                return LocalizationLibrary.GetDictionary(Language).GetTranslation(result.GetStatusTranslationKey());

            // Если на вход и на выходе число 0 (нет результата для REST функций) => то заменяем результат на НЕТ ДАННЫХ
            if (result.Status == ERestFuncStatus.Success)
            {
                if (!zeroIsCorrect)
                {
                    // Zero, and double.Epsilon as the smallest positive double, count as "no data"
                    // when zeroIsCorrect is false. An int 0 counts too.
                    if ((result.Value is int intValue && intValue == 0)
                        || (result.Value is double doubleValue && (doubleValue == 0d || doubleValue == double.Epsilon)))
                    {
                        Com.GetInstance().LogDebug("Сервер вернул результат равный нулю. Результат заменен на \"Нет данных\"");
                        result.Status = ERestFuncStatus.NoData;
                        return LocalizationLibrary.GetDictionary(Language).GetTranslation(result.GetStatusTranslationKey());
                    }
                }

                return result.Value;
            }

            // Any other status reaching here, such as HasData without conversion, is logged and
            // shown as the Unknown translation.
            Com.GetInstance().LogWarn($"Недопустимый статус операции: {result.Status}");
            result.Status = ERestFuncStatus.Unknown;
            return LocalizationLibrary.GetDictionary(Language).GetTranslation(result.GetStatusTranslationKey());
        }

        /// <summary>
        /// Форматирование результата
        /// </summary>
        /// <param name="result">Результат</param>
        /// <param name="funcConvert">Функция форматирования к нужому типу (задается в конкретной UDF)</param>
        /// <param name="funcFormat">Функция форматирования ячейки (задается в конкретной UDF)</param>
        protected static void ConvertAndFormatResult(ref RestFuncResult result, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            // Only HasData is converted. A converter returning null gives NoData, and a non-null
            // value gives Success, which SendResultToExcel returns as is.
            if (result.Status == ERestFuncStatus.HasData)
            {
                var value = result.Value;
                // Without a converter the raw value is kept and marked Success if it is not null.
                if (result.Value != null && funcConvert != null)
                    value = funcConvert(result.Value.ToString());

                if (value == null)
                {
                    result.Status = ERestFuncStatus.NoData;
                }
                else
                {
                    result.Status = ERestFuncStatus.Success;
                    result.Value = value;
                }

                // Formatting runs for NoData too, with the unconverted value, so formatters fall
                // back to the General format for non-numeric input.
                funcFormat?.Invoke(result.Value);
            }
        }

        private static RestFuncResult ConvertToRestFuncResult(PackageOperationResponse response, bool resultCanBeNull = false)
        {
            var status = ConvertToRestFuncStatus(response.Code);
            if (status == ERestFuncStatus.Success || status == ERestFuncStatus.HasData)
            {
                // A non-empty Reject turns even a successful response into NoData.
                if (!string.IsNullOrEmpty(response.Reject))
                    status = ERestFuncStatus.NoData;

                // An empty Resolve counts as NoData unless the caller allows an empty result. The
                // value passed on is always the raw Resolve string.
                if (!resultCanBeNull && string.IsNullOrEmpty(response.Resolve))
                    status = ERestFuncStatus.NoData;
            }

            return new RestFuncResult(status, response.Resolve);
        }

        protected static bool CheckOptionalArgument(object arg, int defaultValue, out int resultValue)
        {
            switch (arg)
            {
                // Accepts an int, a whole double (as Excel passes numbers), a missing argument
                // (giving defaultValue) or a numeric string. Anything else returns false with 0.
                case int intArg:
                    resultValue = intArg;
                    return true;

                case double doubleArg when doubleArg % 1 == 0 && doubleArg >= int.MinValue && doubleArg <= int.MaxValue:
                    resultValue = (int)doubleArg;
                    return true;

                case ExcelMissing _:
                    resultValue = defaultValue;
                    return true;

                case string stringArg when int.TryParse(stringArg, out int stringValue):
                    resultValue = stringValue;
                    return true;
            }

            resultValue = 0;
            return false;
        }
        #endregion




        #region Data Converter Functions
        /// <summary>
        /// Преобразование к double
        /// </summary>
        protected static object ConvertResultToDouble(string value)
        {
            if (Utils.TryConvertToDouble(value, out double val))
                return val;

            return null;
        }

        /// <summary>
        /// Преобразование к int
        /// </summary>
        protected static object ConvertResultToInt(string value)
        {
            if (int.TryParse(value, out int val))
                return val;

            return null;
        }

        /// <summary>
        /// Преобразование к long
        /// </summary>
        protected static object ConvertResultToLong(string value)
        {
            if (long.TryParse(value, out long val))
                return val;

            return null;
        }

        /// <summary>
        /// Преобразование Unix Timestamp в ShortDateString
        /// </summary>
        protected static object ConvertResultToDateTime(string value)
        {
            // Returns text from ToShortDateString in the current culture, not a DateTime.
            if (!string.IsNullOrWhiteSpace(value) && Utils.TryConvertUnixTimeStampToDateTime(value, out DateTime dateValue))
                return dateValue.ToShortDateString();

            return null;
        }

        /// <summary>
        /// Преобразование к PercentString
        /// </summary>
        protected static object ConvertResultToPercentString(string value)
        {
            if (value != null && Utils.TryConvertToDouble(value, out double val))
            {
                var excelApp = (Application)ExcelDnaUtil.Application;
                string strSep = excelApp.DecimalSeparator;
                var fixedDecimal = excelApp.FixedDecimal;
                var fixedDecimalPlaces = excelApp.FixedDecimalPlaces;

                // Формат для фиксированной точности
                string strFormat = fixedDecimal ? $"{{0:f{fixedDecimalPlaces}}}" : "{0:f}";

                // форматируем число
                string valNew = string.Format(strFormat, val) + "%";

                // подмена текущего разделителя целой и дробной части на случай использования на данной машине регионального разделителя "," или "."
                return valNew.Replace(",", strSep).Replace(".", strSep);
            }
            return null;
        }
        #endregion




        #region Format Functions
        /// <summary>
        ///  установка формата ячейки Общее
        /// </summary>
        protected static void FormatCellAsDefault(object value)
        {
            AuxiliaryMacros.FormatCellAsDefault();
        }

        /// <summary>
        ///  установка формата ячейки Числовой, дробная часть динамически в зависимости от параметра (excel-параметров: число десятичных знаков; ручной ввод запятой; фиксированное число десятичных знаков)
        /// </summary>
        protected static void FormatCellAsNumeric(object value)
        {
            if (value != null && value is double doubleValue)
            {
                // A fractional part picks the decimal format: 2.5 uses decimals, 3.0 uses the
                // integer format.
                if (doubleValue % 1 != 0)
                    AuxiliaryMacros.FormatCellAsNumeric();
                else
                    AuxiliaryMacros.FormatCellAsIntNumeric();
            }
            else
            {
                AuxiliaryMacros.FormatCellAsDefault();
            }
        }

        /// <summary>
        /// установка формата ячейки Числовой, без дробной части
        /// </summary>
        protected static void FormatCellAsIntNumeric(object value)
        {
            if (value != null && (value is int || value is long || value is double || value is decimal))
                AuxiliaryMacros.FormatCellAsIntNumeric();
            else
                AuxiliaryMacros.FormatCellAsDefault();
        }

        /// <summary>
        /// установка формата ячейки Процентный, дробная часть динамически в зависимости от параметра (excel-параметров: число десятичных знаков; ручной ввод запятой; фиксированное число десятичных знаков)
        /// </summary>
        protected static void FormatCellAsPercent(object value)
        {
            if (value != null && (value is double || value is float || value is int))
                AuxiliaryMacros.FormatCellAsPercent();
            else
                AuxiliaryMacros.FormatCellAsDefault();
        }

        /// <summary>
        /// установка формата ячейки Дата
        /// </summary>
        protected static void FormatCellAsDateTime(object value)
        {
            if (value is DateTime)
                AuxiliaryMacros.FormatCellAsDate();
            else
                AuxiliaryMacros.FormatCellAsDefault();
        }
        #endregion




        #region Other
        /// <summary>
        /// Проверка - запущена ли функция из мастера функций и авторизован ли пользователь
        /// </summary>
        /// <returns>Не запущена ли функция из мастера функций и авторизован ли пользователь</returns>
        protected static bool CheckFunctionWizardOrNotAuthorized(out RestFuncResult result)
        {
            // The wizard check comes first, so the wizard gets InFunctionWizard even when the user
            // is signed out.
            if (ExcelDnaUtil.IsInFunctionWizard())
            {
                result = new RestFuncResult(ERestFuncStatus.InFunctionWizard);
                return true;
            }

            if (!Com.GetInstance().IsAuthorized())
            {
                result = new RestFuncResult(ERestFuncStatus.UserNotAuthorized);
                return true;
            }

            result = new RestFuncResult();
            return false;
        }

        /// <summary>
        /// Получение перевода несуществующих данных
        /// </summary>
        /// <returns></returns>
        protected static string GetNoDataMessage()
        {
            return LocalizationLibrary.GetDictionary(Language).GetTranslation("no_data");
        }

        protected static ERestFuncStatus ConvertToRestFuncStatus(ResultCodes code)
        {
            switch (code)
            {
                case ResultCodes.Success:
                    // The service's Success maps to HasData, not Success. Success is set only
                    // after conversion in ConvertAndFormatResult.
                    return ERestFuncStatus.HasData;
                case ResultCodes.Timeout:
                    return ERestFuncStatus.Timeout;
                case ResultCodes.InnerError:
                    return ERestFuncStatus.ServerError;
                // Any unlisted code is reported as a server error.
                default:
                    return ERestFuncStatus.ServerError;
            }
        }
        #endregion
    }
}
