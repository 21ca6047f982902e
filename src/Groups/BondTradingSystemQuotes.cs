/*
 * Exposes Excel worksheet functions that return bond quote values, bond properties on a date,
 * trading floor names and bond names. Each function checks its arguments, then either answers from
 * a shared cache or starts a background fetch through Excel-DNA's ExcelAsyncUtil.Run. Quote
 * functions all funnel into GetFromUdfBondTsq with a field name, while the other functions repeat
 * the same sequence inline. Background work goes through GetResult, which queues an unstarted
 * Task, maps an error code to a message and otherwise converts one field of the returned string
 * dictionary. While a fetch is pending Excel-DNA hands back #N/A, which every function replaces
 * with a fetching message before the after-execute hook would run.
 */
using ObneRen.Libs;
using ObneRen.Libs.TaskQueue;
using ObneRen.Libs.TaskQueue.Helpers;
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using static GalnerelAddIn.Libs.Utils;
namespace ObneRen.Groups
{
  /// <summary>
  /// Holds only static worksheet functions. Helpers such as the cache lookup, messages, date
  /// parsing, the hooks, Queue and DEFAULT_TRADING_FLOOR_ID are called unqualified, so they come
  /// from Includes.Main or the statically imported Utils.
  /// </summary>
  public class BondTradingSystemQuotes : Includes.Main
  {
    /// <summary>
    /// Every quote function below has the same shape: pick a field name, then delegate to
    /// GetFromUdfBondTsq. TradingFloorId is an int, so an omitted cell arrives as 0 and is replaced
    /// by the default floor inside GetFromUdfBondTsq.
    /// </summary>
    [ExcelFunction(HelpTopic = "6")]

    public static object GalnerelAskPrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      // This string is both the key read from the fetched dictionary and the name under which
      // ExcelAsyncUtil.Run tracks the call. Ask and bid prices for the same bond, date and floor
      // are therefore separate async calls over identical params.
      string udfField = $"GalnerelAskPrice";

      // Prices pass through ShowNoDataIfZero, so a stored 0 shows as the no-data message rather
      // than a zero price.
      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Yield to put/call on the ask side, fetched from the same quote dictionary as the ask price.
    /// </summary>
    [ExcelFunction(HelpTopic = "7")]

    public static object GalnerelAskYTP
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelAskYTP";

      // Yields are returned unmasked: a 0 yield stays a numeric 0 in the cell, unlike the price
      // functions.
      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Yield to maturity on the ask side, another field of the same cached quote entry.
    /// </summary>
    [ExcelFunction(HelpTopic = "8")]

    public static object GalnerelAskYTM
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelAskYTM";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Bid-side counterpart of GalnerelAskPrice, reading a different field of the same entry.
    /// </summary>
    [ExcelFunction(HelpTopic = "9")]

    public static object GalnerelBidPrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelBidPrice";

      // Same masking as the ask price: a zero bid becomes the no-data message.
      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Bid yield functions, like the ask yields, return 0 as a number.
    /// </summary>
    [ExcelFunction(HelpTopic = "10")]

    public static object GalnerelBidYTP
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelBidYTP";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    [ExcelFunction(HelpTopic = "11")]

    public static object GalnerelBidYTM
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelBidYTM";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Indicative price shares the code;floor;date cache entry with every other quote field.
    /// </summary>
    [ExcelFunction(HelpTopic = "12")]

    public static object GalnerelIndicativePrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelIndicativePrice";

      // Indicative price is masked for zero like the other prices.
      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Average price, masked for zero like the other prices.
    /// </summary>
    [ExcelFunction(HelpTopic = "59")]

    public static object GalnerelAvgPrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelAvgPrice";

      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// The function name and the requested field differ here, see the field string below.
    /// </summary>
    [ExcelFunction(HelpTopic = "13")]

    public static object GalnerelIndicativeYTP
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      // The requested field is GalnerelIndicativePriceYTP, not the function's own name. Because it
      // is also the async call name, changing it alters both the dictionary lookup and the Run
      // identity.
      string udfField = $"GalnerelIndicativePriceYTP";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    [ExcelFunction(HelpTopic = "14")]

    public static object GalnerelIndicativeYTM
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      // Same pattern as the indicative YTP: the field carries the word Price that the function
      // name lacks.
      string udfField = $"GalnerelIndicativePriceYTM";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Function name says PutCall while the field says CallPut.
    /// </summary>
    [ExcelFunction(HelpTopic = "15")]

    public static object GalnerelDurationToPutCall
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      // The dictionary key is this CallPut string, so it has to match the key the fetch returns,
      // not the function name.
      string udfField = $"GalnerelDurationToCallPut";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    [ExcelFunction(HelpTopic = "16")]

    public static object GalnerelDuration
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelDuration";

      // Duration, like the yields, is returned without zero masking.
      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Last price, masked for zero.
    /// </summary>
    [ExcelFunction(HelpTopic = "21")]

    public static object GalnerelLastPrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelLastPrice";

      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Last trade yields, returned unmasked.
    /// </summary>
    [ExcelFunction(HelpTopic = "22")]

    public static object GalnerelLastYTP
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelLastYTP";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    [ExcelFunction(HelpTopic = "23")]

    public static object GalnerelLastYTM
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelLastYTM";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Close price, masked for zero.
    /// </summary>
    [ExcelFunction(HelpTopic = "24")]

    public static object GalnerelClosePrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelClosePrice";

      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Close yields, returned unmasked.
    /// </summary>
    [ExcelFunction(HelpTopic = "25")]

    public static object GalnerelCloseYTP
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelCloseYTP";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    [ExcelFunction(HelpTopic = "26")]

    public static object GalnerelCloseYTM
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelCloseYTM";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Trading volume is masked too, so a day with zero volume shows the no-data message rather
    /// than 0.
    /// </summary>
    [ExcelFunction(HelpTopic = "27")]

    public static object GalnerelTradingVolume
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelTradingVolume";

      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Deal count is masked like volume: zero deals shows as no data.
    /// </summary>
    [ExcelFunction(HelpTopic = "28")]

    public static object GalnerelDealsNumber
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelDealsNumber";

      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Unlike most quote functions, TradingFloorId here is not described as optional.
    /// </summary>
    [ExcelFunction(HelpTopic = "28")]

    public static object GalnerelAdmittedPrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelAdmittedPrice";

      // Admitted price has no default floor. A 0 from an omitted cell or any negative id yields
      // #VALUE! before any cache lookup or fetch.
      if (tradingFloorId <= 0)
      {
        return ExcelError.ExcelErrorValue;
      }

      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// <summary>
    /// Indicative current yield, returned without zero masking.
    /// </summary>
    [ExcelFunction(HelpTopic = "29")]

    public static object GalnerelIndicativeCY
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelIndicativeCY";

      return GetFromUdfBondTsq(code, date, tradingFloorId, udfField);
    }

    /// <summary>
    /// Market price follows the admitted-price rule: an explicit positive floor is required.
    /// </summary>
    [ExcelFunction(HelpTopic = "71")]

    public static object GalnerelMarketPrice
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date")] string date,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId
    )
    {
      string udfField = $"GalnerelMarketPrice";

      // With a positive id the defaulting branch inside GetFromUdfBondTsq never fires, so the
      // requested floor is used as given.
      if (tradingFloorId <= 0)
      {
        return ExcelError.ExcelErrorValue;
      }

      return ShowNoDataIfZero(GetFromUdfBondTsq(code, date, tradingFloorId, udfField));
    }

    /// Генеральная функция для Котировок на торговой площадке
    private static object GetFromUdfBondTsq(string code, string date, int tradingFloorId, string udfField)
    {
      //В Мастере функций и без авторизации значений не давать
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      // Any non-empty text is returned as the cell result before validation. In that state even an
      // empty code gives the message, not #VALUE!, and no async call is started.
      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }
      ///Проверка наличия кода
      if (string.IsNullOrEmpty(code))
      {
        // Null or empty code is rejected before params are built, so PrepareFunctionBeforeExecute
        // never sees it.
        return ExcelError.ExcelErrorValue;
      }

      ///Преобразование даты
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      // Quote lookups need a readable date: a null or empty parse result returns #VALUE!. The bond
      // property functions below instead fall back to the current date.
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///Торговая площадка по умолчанию
      if (tradingFloorId <= 0)
      {
        // Zero and negative ids both map to DEFAULT_TRADING_FLOOR_ID before params and the cache
        // key are built. A call with an omitted floor and one naming the default id therefore
        // share one cache entry and one async call.
        tradingFloorId = DEFAULT_TRADING_FLOOR_ID;
      }

      // Together with udfField as the name, these params form the identity ExcelAsyncUtil.Run uses
      // to match a finished background result to the recalculating cell. They hold the normalized
      // date and floor so repeated calls line up.
      object[] @params = new object[] { code, dateInMySqlFormat, tradingFloorId };
      // Runs after validation and normalization, so it sees the final code, date and floor; every
      // early return above skips it.
      PrepareFunctionBeforeExecute(@params);

      // Key layout is code;floor;date, e.g. code XS1 on floor 4 gives XS1;4; followed by the
      // formatted date. The same string goes to GetResult as the task cache id, so the lookup and
      // the queued fetch refer to one entry shared by all quote fields of that bond, floor and
      // date.
      string cacheKey = $@"{code};{tradingFloorId};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondTsq;

      object result = null;

      // A hit requires the region entry for this key to contain this particular field, and its
      // text is then converted to a number. On a miss the out value is ignored and the background
      // fetch runs instead.
      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        // Cached and freshly fetched text go through the same ConvertStringToDouble, so both paths
        // yield the same kinds of value.
        result = ConvertStringToDouble(cacheValue);
      }
      else
      {
        // On the first call ExcelAsyncUtil.Run returns #N/A and runs the delegate in the
        // background. When it completes Excel recalculates the cell, and the same call with the
        // same name and params then returns the delegate's value.
        result = ExcelAsyncUtil.Run(udfField, @params, delegate
        {
          return GetResult(delegate
          {
            // GetUdfBondTsq is asked for the whole quote dictionary of the code, floor and date;
            // the single field is picked out afterwards by the converter.
            return GetUdfBondTsq(code, tradingFloorId, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            // The converter runs only when GetResult found no error message. A missing or blank
            // field becomes the no-data message.
            return ResultToDictionaryValueDouble(taskResult, udfField);
          }, cacheKey);
        });
      }

      // #N/A here is the pending marker from ExcelAsyncUtil.Run, so the cell shows a fetching
      // message and the after-execute hook is not called yet.
      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      // The hook receives the text form of the final value, which may be a number or a message
      // string.
      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Bond property functions share one pattern: an optional date defaulting to now, a code;date
    /// key in the BondPropsOnDate region, and an async call named after the function itself. That
    /// name comes from MethodBase.GetCurrentMethod().Name, which is evaluated in this method before
    /// the delegate is created.
    /// </summary>
    [ExcelFunction(HelpTopic = "33")]

    public static object GalnerelPreviousCouponDate
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      // The wizard/authorization gate comes first, before the code check, matching the quote
      // functions.
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelPreviousCouponDate";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        // A blank or unparseable date is not an error here. The current local time, formatted the
        // same way, is used instead, so the cache key moves with the clock.
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      // The key is code;date with no floor, so every property function for the same bond and date
      // reads the same cached dictionary and passes the same task id to the queue.
      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDateTime(cacheValue);
      }
      else
      {
        // The Run name is this method's name, so the date, sum and rate functions stay separate
        // async calls even though their params are identical.
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            // The field holds a Unix timestamp, which ConvertStringToDateTime turns into a
            // DateTime or the no-data message.
            return ResultToDictionaryValueDateTime(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      // The date-format macro is invoked for any completed result, including the no-data text, and
      // only after the pending case has already returned.
      AuxiliaryMacros.FormatCellAsDate();
      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Same flow as the previous coupon date, reading the GalnerelCouponDate field of the same
    /// cached dictionary.
    /// </summary>
    [ExcelFunction(HelpTopic = "34")]

    public static object GalnerelCouponDate
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelCouponDate";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDateTime(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDateTime(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      AuxiliaryMacros.FormatCellAsDate();
      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Sum functions convert the field to a number and do not call a cell-format macro.
    /// </summary>
    [ExcelFunction(HelpTopic = "35")]

    public static object GalnerelPreviousCouponSum
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelPreviousCouponSum";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDouble(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDouble(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Coupon sum follows the previous coupon sum path, differing only in the field read.
    /// </summary>
    [ExcelFunction(HelpTopic = "36")]

    public static object GalnerelCouponSum
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelCouponSum";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;
      Includes.Main.GetDataFromCacheIfExists(cacheKey, cacheRegion);

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDouble(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDouble(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Coupon rates are returned as numbers without zero masking, so a 0 rate shows as 0.
    /// </summary>
    [ExcelFunction(HelpTopic = "37")]

    public static object GalnerelPreviousCouponRate
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelPreviousCouponRate";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;
      Includes.Main.GetDataFromCacheIfExists(cacheKey, cacheRegion);

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDouble(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDouble(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Same flow as the previous coupon rate, reading the GalnerelCouponRate field.
    /// </summary>
    [ExcelFunction(HelpTopic = "38")]

    public static object GalnerelCouponRate
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelCouponRate";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDouble(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDouble(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Amortization dates use the timestamp conversion and the date-format macro, like the coupon
    /// dates.
    /// </summary>
    [ExcelFunction(HelpTopic = "53")]

    public static object GalnerelPreviousAmortizationDate
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelPreviousAmortizationDate";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDateTime(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDateTime(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      AuxiliaryMacros.FormatCellAsDate();
      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Previous amortization sum, converted to a number and not masked for zero.
    /// </summary>
    [ExcelFunction(HelpTopic = "54")]

    public static object GalnerelPreviousAmortizationSum
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelPreviousAmortizationSum";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDouble(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDouble(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    [ExcelFunction(HelpTopic = "55")]

    public static object GalnerelAmortizationSum
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      // The field read is GalnerelNextAmortizationSum, not the function's name. The Run name still
      // comes from the method name, so only the dictionary lookup uses this string.
      string udfField = "GalnerelNextAmortizationSum";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        result = ConvertStringToDouble(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDouble(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Returns the next amortization date as a DateTime and formats the cell as a date, the date
    /// counterpart of GalnerelAmortizationSum.
    /// </summary>
    [ExcelFunction(HelpTopic = "56")]

    public static object GalnerelAmortizationDate
    (
      [ExcelArgument(Name = "BondID")] string code,
      [ExcelArgument(Name = "Date", Description = "optional")] string date
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      // As in GalnerelAmortizationSum, the dictionary field name differs from the function name.
      // Keep the lookup and the conversion in step.
      string udfField = "GalnerelNextAmortizationDate";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      ///По умолчанию текущая дата
      string dateInMySqlFormat = ParseAsDateTimeToMySqlFormat(date);
      if (string.IsNullOrEmpty(dateInMySqlFormat))
      {
        dateInMySqlFormat = DateTimeToMySqlFormat(DateTime.Now);
      }

      object[] @params = new object[] { code, dateInMySqlFormat };
      PrepareFunctionBeforeExecute(@params);

      string cacheKey = $"{code};{dateInMySqlFormat}";
      CacheRegions cacheRegion = CacheRegions.BondPropsOnDate;

      object result = null;

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, udfField, out string cacheValue))
      {
        // A cached value goes through the same timestamp conversion as a fresh one, so both paths
        // give a DateTime or the no-data message.
        result = ConvertStringToDateTime(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          return GetResult(delegate
          {
            return GetUdfBondPropsOnDate(code, dateInMySqlFormat);
          }, delegate (Result taskResult)
          {
            return ResultToDictionaryValueDateTime(taskResult, udfField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      AuxiliaryMacros.FormatCellAsDate();
      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Looks up a floor's display name in the trading-grounds dictionary, whose entries are keyed
    /// by floor id as text.
    /// </summary>
    [ExcelFunction(HelpTopic = "60")]

    public static object GalnerelTradingFloorName
    (
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      // No default floor here: 0 from an omitted cell and negative ids return #VALUE!.
      if (tradingFloorId <= 0)
      {
        return ExcelError.ExcelErrorValue;
      }

      // Only the id is in params, so each floor id is its own async call even though all of them
      // fetch the same dictionary.
      object[] @params = new object[] { tradingFloorId };
      PrepareFunctionBeforeExecute(@params);

      // One fixed key and no region, so the whole floor dictionary is cached once and shared by
      // every floor id. Ids 1 and 2, for instance, both read the entry dictoinary/trading_grounds
      // and differ only in the field looked up.
      string cacheKey = "dictoinary/trading_grounds";
      CacheRegions cacheRegion = CacheRegions.WithoutRegion;

      object result = null;
      // Entries are looked up by the id's decimal text, so floor 12 is found under the string 12.
      string tradingNameField = tradingFloorId.ToString();

      if (GetDataFromCacheIfExists(cacheKey, cacheRegion, tradingNameField, out string cacheValue))
      {
        // Cached names are returned as text, and a blank cached name becomes the no-data message.
        result = ConvertStringToDictionaryValue(cacheValue);
      }
      else
      {
        result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
        {
          Func<Dictionary<string, string>> funcREST = delegate
          {
            // The fetch takes no id: it returns all floors, and the id only selects the field
            // afterwards.
            return GetTradingGrounds();
          };

          // The fixed cache key doubles as the task cache id, so requests for different floors
          // refer to the same entry.
          return GetResult(funcREST, delegate (Result taskResult)
          {
            return ResultToDictionaryValue(taskResult, tradingNameField);
          }, cacheKey);
        });
      }

      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      // The default-format macro is invoked for any completed result, after the pending case has
      // returned.
      AuxiliaryMacros.FormatCellAsDefault();
      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// <summary>
    /// Bond name lookup never consults the cache: every call not already tracked by
    /// ExcelAsyncUtil.Run goes through the queue.
    /// </summary>
    [ExcelFunction(HelpTopic = "61")]

    public static object GalnerelBondName
    (
      [ExcelArgument(Name = "BondID")] string code
    )
    {
      string showInFunctionWizardMessage = GetInFunctionWizardOrNotAuthorizedMessage();

      if (showInFunctionWizardMessage != string.Empty)
      {
        return showInFunctionWizardMessage;
      }

      string udfField = "GalnerelBondName";

      if (string.IsNullOrEmpty(code))
      {
        return ExcelError.ExcelErrorValue;
      }

      object[] @params = new object[] { code };
      PrepareFunctionBeforeExecute(@params);

      // BondsFind is called with the code, the name is read from its GalnerelBondName field, and
      // string.Empty is passed as the task cache id.
      object result = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, @params, delegate
      {
        return GetResult(delegate
        {
          return BondsFind(code);
        }, delegate (Result taskResult)
        {
          return ResultToDictionaryValue(taskResult, udfField);
        }, string.Empty);
      });

      // Same pending handling as the other functions: #N/A becomes the fetching message.
      if (result.Equals(ExcelError.ExcelErrorNA))
      {
        return GetFetchingDataMessage();
      }

      PrepareFunctionAfterExecute(result.ToString());
      return result;
    }

    /// Нулевое значение показывается как отсутствие данных
    private static object ShowNoDataIfZero(object data)
    {
      // Only a boxed double is tested, so strings such as messages pass through unchanged. Both 0
      // and double.Epsilon, the smallest positive double, count as no data, while 0.0001 or -0.5
      // are returned as they are.
      if (data is double value && (value == 0d || value == double.Epsilon))
      {
        return GetNoDataMessage();
      }

      return data;
    }

    /// Постановка запроса в очередь и преобразование результата
    private static object GetResult(Func<Dictionary<string, string>> funcREST, Func<Result, object> funcConvertation, string taskCacheId)
    {
      // The Task is constructed but not started here. Queue.AddAndWait receives it with the cache
      // id, and this background thread continues only once it has returned a Result.
      Result result = Queue.AddAndWait(new Task<Dictionary<string, string>>(funcREST), taskCacheId);

      // A known error code turns into a message string that becomes the cell value. The converter
      // is skipped, so an error result is never read for data.
      string errorMessage = GetMessageByErrorCodeIfExists(result.Code);
      if (!string.IsNullOrEmpty(errorMessage))
      {
        return errorMessage;
      }

      // With no error message, the caller's converter picks its one field out of result.Data.
      return funcConvertation(result);
    }

    /// <summary>
    /// Narrows the two-argument cache lookup to one field: true with that field's text, or false
    /// when the entry or the field is missing.
    /// </summary>
    private static bool GetDataFromCacheIfExists(string cacheKey, CacheRegions cacheRegionName, string key, out string cacheValue)
    {
      // A null dictionary counts as a miss, the same as a present dictionary that lacks the field.
      Dictionary<string, string> cacheData = Includes.Main.GetDataFromCacheIfExists(cacheKey, cacheRegionName);

      if (cacheData != null && cacheData.TryGetValue(key, out string value))
      {
        cacheValue = value;
        return true;
      }

      // The language requires the out value to be assigned on every path. Callers take the fetch
      // branch on false and never read it.
      cacheValue = GetNoDataMessage();
      return false;
    }

    /// <summary>
    /// Text variant used by the name lookups; the Double and DateTime variants below differ only in
    /// the final conversion.
    /// </summary>
    private static object ResultToDictionaryValue(Result result, string key)
    {
      // All four checks must pass; a null result, null Data, missing key or blank value each
      // yields the no-data message instead of an exception.
      if (result != null && result.Data != null && result.Data.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value))
      {
        return ConvertStringToDictionaryValue(value);
      }

      return GetNoDataMessage();
    }

    private static object ResultToDictionaryValueDouble(Result result, string key)
    {
      if (result != null && result.Data != null && result.Data.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value))
      {
        // The blank check is repeated inside ConvertStringToDouble, so the same conversion serves
        // both cached and fetched text.
        return ConvertStringToDouble(value);
      }

      return GetNoDataMessage();
    }

    private static object ResultToDictionaryValueDateTime(Result result, string key)
    {
      if (result != null && result.Data != null && result.Data.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value))
      {
        // Non-blank text still has to pass the timestamp checks inside ConvertStringToDateTime
        // before a DateTime is returned.
        return ConvertStringToDateTime(value);
      }

      return GetNoDataMessage();
    }

    private static object ConvertStringToDictionaryValue(string value)
    {
      // Whitespace-only text is treated as absent; a name of three spaces, for example, shows the
      // no-data message.
      if (!string.IsNullOrWhiteSpace(value))
      {
        return value;
      }

      return GetNoDataMessage();
    }

    private static object ConvertStringToDouble(string value)
    {
      if (!string.IsNullOrWhiteSpace(value))
      {
        return ToDouble(value);
      }

      return GetNoDataMessage();
    }

    private static object ConvertStringToDateTime(string value)
    {
      // The timestamp conversion runs before the blank check, so it is called even for blank text.
      // Its result is used only when the text is non-blank and IsCorrectDateTime accepts the
      // converted value.
      DateTime dateTime = UnixTimeStampToDateTime(value);

      if (!string.IsNullOrWhiteSpace(value) && IsCorrectDateTime(dateTime))
      {
        return dateTime;
      }

      return GetNoDataMessage();
    }
  }
}
