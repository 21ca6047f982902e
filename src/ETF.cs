/*
 * Exposes Excel worksheet functions that return an ETF's NAV (in its own currency or in USD) on a
 * date, and its closing price on a trading floor for a date. Each public function passes its own
 * name, its arguments and the wanted field name to one of two private request builders. The
 * builders check authorization and validate the input, build a parameter array and a cache key,
 * and hand CallRestFunction a lambda that calls the ETF REST client. The lambda reduces the
 * response to one flat record with PrepareDataETF.
 */
using System;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Com;
using GalnerelAddIn.Libs;
using GalnerelAddIn.REST;
using GalnerelAddIn.REST.Helpers;
using ExcelDna.Integration;
using ObneRen.Properties;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using GalnerelAddIn.REST.Settings;

namespace ObneRen
{
    namespace Groups
    {
        public class ETF : Main
        {
            [ExcelFunction(HelpTopic = "90")]
            public static object GalnerelETFNAV(
              [ExcelArgument(Name = "EtfID")] string etfId,
              [ExcelArgument(Name = "Date")] string date)
            {
                // The function's own name is taken by reflection as callerName, and "nav" picks
                // the NAV field out of the record the request builder returns.
                return RestGetUdfETFNAV(MethodInfo.GetCurrentMethod().Name, 
                    etfId, 
                    date, 
                    "nav",
                    ConvertResultToDouble);
            }


            [ExcelFunction(HelpTopic = "91")]
            public static object GalnerelETFNAVusd(
              [ExcelArgument(Name = "EtfID")] string etfId,
              [ExcelArgument(Name = "Date")] string date)
            {
                // Same request as GalnerelETFNAV; only the field name differs, so both read the
                // same NAV record.
                return RestGetUdfETFNAV(MethodInfo.GetCurrentMethod().Name, 
                    etfId, 
                    date, 
                    "nav_usd",
                    ConvertResultToDouble);
            }


            [ExcelFunction(HelpTopic = "92")]
            public static object GalnerelETFLastPrice(
              [ExcelArgument(Name = "EtfID")] string etfId,
              [ExcelArgument(Name = "Date")] string date,
              [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
            {
                // Quotes are requested per trading floor, and "close" picks the closing price from
                // the quote record.
                return RestGetUdfETFQuotes(MethodInfo.GetCurrentMethod().Name,
                    etfId,
                    date,
                    tradingFloorId,
                    "close",
                    ConvertResultToDouble);
            }

         

            /// <summary>
            /// REST запрос NAV по ETF на дату
            /// </summary>
            /// <param name="callerName">имя вызывающего метода</param>
            /// <param name="etfId">etfId выпуска</param>
            /// <param name="date">Дата NAV</param>
            /// <param name="udfField">имя поля для выдачи</param>
            /// <param name="funcConvert">функция конвертация данных</param>
            /// <param name="funcFormat">выделение запроса и статуса цветом</param>
            private static object RestGetUdfETFNAV(string callerName, string etfId, string date, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
            {
                // Authorization comes first, so a user who is not authorized gets this message
                // even when etfId or date is invalid.
                string errorMessage = GetInFunctionWizardOrNotAuthorizedMessage();

                if (errorMessage != string.Empty)
                {
                    return errorMessage;
                }

                if (string.IsNullOrEmpty(etfId))
                {
                    return ExcelError.ExcelErrorValue;
                }

                // The date is normalized to the format the REST call expects, and text that does
                // not parse gives #VALUE.
                string _date = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
                if (string.IsNullOrEmpty(_date))
                {
                    return ExcelError.ExcelErrorValue;
                }

                object[] parameters = { etfId, _date };
                string key = etfId + ";" + date;

                CacheRegions cacheRegion = CacheRegions.ETF;

                // The lambda is passed to CallRestFunction rather than called here. It builds the
                // REST client, applies ConnectionTimeout, and reduces the NAV response to the
                // fields in LIST_FIELDS_UDF_ETF_NAV.
                object result = CallRestFunction(
                    callerName,
                     parameters,
                     key,
                     cacheRegion,
                     udfField,

                 () =>
                 {
                     GalnerelAddIn.REST.ETF rest = ObneRen.Libs.Com.Utils.GetInstance().GetRestETFInstance();
                     rest.ConnectionTimeout = ConnectionTimeout;
                     return PrepareDataETF(rest.UdfNav(etfId, _date), RequestFields.LIST_FIELDS_UDF_ETF_NAV);
                 },
                 funcConvert
               );

                if (funcFormat != null)
                {
                    funcFormat.Invoke(result);
                }

                return result;
            }


            /// <summary>
            /// REST запрос по котировкам ETF для торговой площадки и даты 
            /// </summary>
            /// <param name="callerName">имя вызывающего метода</param>
            /// <param name="etfId">etfId выпуска</param>
            /// <param name="date">Дата котировки</param>
            /// <param name="tradingFloorId">торговая площадка</param>
            /// <param name="udfField">имя поля для выдачи</param>
            /// <param name="funcConvert">функция конвертация данных</param>
            /// <param name="funcFormat">выделение запроса и статуса цветом</param>
            private static object RestGetUdfETFQuotes(string callerName, string etfId, string date, int tradingFloorId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
            {

                string errorMessage = GetInFunctionWizardOrNotAuthorizedMessage();

                if (errorMessage != string.Empty)
                {
                    return errorMessage;
                }

                if (string.IsNullOrEmpty(etfId))
                {
                    return ExcelError.ExcelErrorValue;
                }

                string _date = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
                if (string.IsNullOrEmpty(_date))
                {
                    return ExcelError.ExcelErrorValue;
                }

                // The quote request covers a range from the given day to the next one, so for day
                // D the request is sent with D and D+1.
                DateTime _parsedDate = GalnerelAddIn.Libs.Utils.ParseAsDateTime(date);
                string _nextDate = GalnerelAddIn.Libs.Utils.DateTimeToMySqlFormat(_parsedDate.AddDays(1));

                // Trading floor ids of zero or below are rejected with #VALUE before any request
                // is built.
                if (tradingFloorId < 1)
                {
                    return ExcelError.ExcelErrorValue;
                }



                object[] parameters = { etfId, tradingFloorId, _date, _nextDate };
                // The key joins all four request values with semicolons, matching the parameters
                // array item for item.
                string key = string.Format("{0};{1};{2};{3}", etfId, tradingFloorId, _date, _nextDate);

                CacheRegions cacheRegion = CacheRegions.ETF;

                object result = CallRestFunction(
                    callerName,
                     parameters,
                     key,
                     cacheRegion,
                     udfField,

                 () =>
                 {
                        GalnerelAddIn.REST.ETF rest = ObneRen.Libs.Com.Utils.GetInstance().GetRestETFInstance();
                        rest.ConnectionTimeout = ConnectionTimeout;
                        return PrepareDataETF(rest.UdfQuotes(etfId, tradingFloorId.ToString(), _date, _nextDate), RequestFields.LIST_FIELDS_UDF_ETF_QUOTES);
                    },
                 funcConvert
               );

                if (funcFormat != null)
                {
                    funcFormat.Invoke(result);
                }

                return result;
            }


            /// <summary>
            /// Flattens a REST response into one record of string fields; its callers pass the
            /// resulting dictionary back through CallRestFunction.
            /// </summary>
            private static Dictionary<string, string> PrepareDataETF(Response resultUdfData, List<string> fields = null)
            {
                // A missing response or an empty body gives an empty dictionary, with no "empty"
                // marker.
                if (resultUdfData == null || resultUdfData.response == null || string.IsNullOrEmpty(resultUdfData.response.body))
                {
                    return new Dictionary<string, string>();
                }

                Dictionary<string, string> resultData = new Dictionary<string, string>();

                List<Dictionary<string, string>> items;

                items = resultUdfData.response.items;

                if (items != null && items.Count > 0)
                {
                    // Only the last item of the response is kept when it holds several records.
                    resultData = items.Last();
                }

                // Without a field list, the record is returned as it is. An empty record gets an
                // "empty" = "true" entry, so the result is never an empty dictionary on this path.
                if (fields == null || fields.Count == 0)
                {
                    
                    if (resultData.Count == 0)
                    {
                       resultData.Add("empty", "true");
                    }

                    return resultData;
                }

                Dictionary<string, string> result = new Dictionary<string, string>();

                // Every requested field gets a key, with an empty string when the response lacks
                // it. For example, fields nav and nav_usd with a last item {nav: "1.5"} give {nav:
                // "1.5", nav_usd: ""}. A field list must not repeat a name, because Dictionary.Add
                // throws ArgumentException on a duplicate key.
                foreach (string item in fields)
                {
                    result.Add(item, string.Empty);

                    if (resultData.ContainsKey(item))
                    {
                        result[item] = resultData[item];
                    }
                }

                return result;
            }
        }
    }
}
