/*
 * Provides Excel worksheet functions that each return one field of ETF data: net asset value per
 * unit for a fund and date, closing price or volume for a fund, date and trading floor, and
 * share-class text for a fund. Each public function names the field it wants and passes it to one
 * of three private helpers. Each helper checks authorization and arguments, builds request
 * parameters and a cache key, and hands a loader delegate to CallRestFunction from Main. The NAV
 * and quotes loaders reduce the REST response with PrepareDataETF, and the share-class loader uses
 * PrepareData. An optional funcFormat callback then acts on the final cell value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Com;
using GalnerelAddIn.REST.Helpers;

namespace ObneRen.Groups
{
    /// <summary>
    /// Every member is static. The authorization message, CallRestFunction, PrepareData, the
    /// converters and ConnectionTimeout are inherited from Main.
    /// </summary>
    public class FunctionsGroupETF : Main
    {

        /// <summary>
        /// Стоимость чистых активов —  NAV пая в рублях.
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        /// <param name="date">Дата</param>
        [ExcelFunction(HelpTopic = "90")]
        public static object GalnerelETFNAV([ExcelArgument(Name = "EtfID")] string etfId, [ExcelArgument(Name = "Date")] string date)
        {
            // The method's own name is passed as callerName, so renaming the public function
            // changes what CallRestFunction receives. "nav" must be in LIST_FIELDS_UDF_ETF_NAV, or
            // PrepareDataETF leaves it out of the dictionary.
            return RestGetUdfETFNAV(MethodInfo.GetCurrentMethod().Name, etfId, date, "nav", ConvertResultToDouble);
        }

        /// <summary>
        /// Стоимость чистых активов —  NAV пая в долларах
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        /// <param name="date">Дата</param>
        [ExcelFunction(HelpTopic = "91")]
        public static object GalnerelETFNAVusd([ExcelArgument(Name = "EtfID")] string etfId, [ExcelArgument(Name = "Date")] string date)
        {
            // Uses the same request and cache key as GalnerelETFNAV, so both values come from one
            // cached response.
            return RestGetUdfETFNAV(MethodInfo.GetCurrentMethod().Name, etfId, date, "nav_usd", ConvertResultToDouble);
        }

        /// <summary>
        /// Цена закрытия ETF
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        /// <param name="date">Дата</param>
        /// <param name="tradingFloorId">Идентификатор площадки</param>
        [ExcelFunction(HelpTopic = "92")]
        public static object GalnerelETFLastPrice([ExcelArgument(Name = "EtfID")] string etfId, [ExcelArgument(Name = "Date")] string date, [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // The close price comes from the quotes request for one trading floor. A
            // tradingFloorId below 1 makes the helper return #VALUE! before any request is made.
            return RestGetUdfETFQuotes(MethodInfo.GetCurrentMethod().Name, etfId, date, tradingFloorId, "close", ConvertResultToDouble);
        }

        /// <summary>
        /// Суммарный объём продаж по фонду
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        /// <param name="date">Дата</param>
        /// <param name="tradingFloorId">Идентификатор площадки</param>
        [ExcelFunction(HelpTopic = "144")]
        public static object GalnerelETFVolume([ExcelArgument(Name = "EtfID")] string etfId, [ExcelArgument(Name = "Date")] string date, [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Shares the quotes request with GalnerelETFLastPrice; only the field taken from the
            // response differs.
            return RestGetUdfETFQuotes(MethodInfo.GetCurrentMethod().Name, etfId, date, tradingFloorId, "volume", ConvertResultToDouble);
        }

        /// <summary>
        /// Категория инвестиций 
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        [ExcelFunction(HelpTopic = "145")]
        public static object GalnerelETFInvestmentCategory([ExcelArgument(Name = "EtfID")] string etfId)
        {
            // Share-class lookups take no date, so the four text functions differ only in the
            // field name. Unlike the numeric functions, they pass no converter.
            return RestGetUdfETFShareClassInformation(MethodInfo.GetCurrentMethod().Name, etfId, "investment_object_name");
        }

        /// <summary>
        /// Категория инвестиции по стране 
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        [ExcelFunction(HelpTopic = "146")]
        public static object GalnerelETFInvestorLocations([ExcelArgument(Name = "EtfID")] string etfId)
        {
            return RestGetUdfETFShareClassInformation(MethodInfo.GetCurrentMethod().Name, etfId, "geography_investment_name");
        }

        /// <summary>
        /// Наименование ETF
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        [ExcelFunction(HelpTopic = "147")]
        public static object GalnerelETFName([ExcelArgument(Name = "EtfID")] string etfId)
        {
            return RestGetUdfETFShareClassInformation(MethodInfo.GetCurrentMethod().Name, etfId, "name");
        }

        /// <summary>
        /// Наименование УК ETF
        /// </summary>
        /// <param name="etfId">Идентификатор фонда</param>
        [ExcelFunction(HelpTopic = "148")]
        public static object GalnerelETFProvider([ExcelArgument(Name = "EtfID")] string etfId)
        {
            return RestGetUdfETFShareClassInformation(MethodInfo.GetCurrentMethod().Name, etfId, "amc_name");
        }
        /// <summary>
        /// Returns the NAV field, an authorization message or #VALUE!. The checks run in this
        /// order: authorization, empty fund id, date parsing. The first failure returns at once, so
        /// no request is made for bad input.
        /// </summary>
        private static object RestGetUdfETFNAV(string callerName, string etfId, string date, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            // A non-empty string from this call is returned as the cell value in place of data.
            string msgNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (msgNotAuthorized != string.Empty)
            {
                return msgNotAuthorized;
            }

            if (string.IsNullOrEmpty(etfId))
            {
                return ExcelError.ExcelErrorValue;
            }

            // A date that cannot be parsed gives null or empty here and becomes #VALUE!. The REST
            // call receives the parsed text, not the raw argument.
            string dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] parameters = { etfId, dateInMySqlFormat };
            // The key has the form "<etfId>;<date>", where the date is the text as passed in, not
            // dateInMySqlFormat.
            string cacheKey = $"{etfId};{date}";

            // CallRestFunction receives the caller name, parameters, key, the ETF cache region,
            // the wanted field, a loader and the converter. The loader builds a REST client,
            // applies the shared ConnectionTimeout and reduces the UdfNav response to the nav and
            // nav_usd entries.
            object result = CallRestFunction(callerName, parameters, cacheKey, CacheRegions.ETF, udfField, () =>
            {
                var repoApiRest = Utils.GetInstance().GetRestETFInstance();
                repoApiRest.ConnectionTimeout = ConnectionTimeout;

                return PrepareDataETF(repoApiRest.UdfNav(etfId, dateInMySqlFormat), RequestFields.LIST_FIELDS_UDF_ETF_NAV);
            }, funcConvert);

            // funcFormat is an Action, so it can only act on the cell; result is returned
            // unchanged whatever it does. It also receives error values and messages.
            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }

        /// <summary>
        /// Works like the NAV helper but adds a trading floor and a two-date window: the request
        /// covers the parsed date and the following day.
        /// </summary>
        private static object RestGetUdfETFQuotes(string callerName, string etfId, string date, int tradingFloorId, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string msgNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (msgNotAuthorized != string.Empty)
            {
                return msgNotAuthorized;
            }

            if (string.IsNullOrEmpty(etfId))
            {
                return ExcelError.ExcelErrorValue;
            }

            string dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            // The date is parsed a second time into a DateTime to compute the next day. This
            // happens only after the MySQL-format parse has succeeded. For day D the window is D
            // to D+1, both in MySQL format.
            System.DateTime dt = GalnerelAddIn.Libs.Utils.ParseAsDateTime(date);
            string dateInMySqlFormatNextDay = GalnerelAddIn.Libs.Utils.DateTimeToMySqlFormat(dt.AddDays(1));

            // Trading floor ids start at 1, so 0 or a negative id returns #VALUE!. This check
            // comes after the date checks, and a bad date or a bad floor gives the same #VALUE!.
            if (tradingFloorId < 1)
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] parameters = { etfId, tradingFloorId, dateInMySqlFormat, dateInMySqlFormatNextDay };
            // The key holds all four request inputs. For example, fund "X", floor 2 and window D
            // to D+1 give "X;2;D;D+1". It shares the ETF region with NAV keys of the form "X;D",
            // which have fewer parts.
            string cacheKey = $"{etfId};{tradingFloorId};{dateInMySqlFormat};{dateInMySqlFormatNextDay}";

            object result = CallRestFunction(callerName, parameters, cacheKey, CacheRegions.ETF, udfField, () =>
            {
                var repoApiRest = Utils.GetInstance().GetRestETFInstance();
                repoApiRest.ConnectionTimeout = ConnectionTimeout;

                // The floor id is sent to UdfQuotes as a string. PrepareDataETF keeps only close
                // and volume.
                return PrepareDataETF(repoApiRest.UdfQuotes(etfId, tradingFloorId.ToString(), dateInMySqlFormat, dateInMySqlFormatNextDay), RequestFields.LIST_FIELDS_UDF_ETF_QUOTES);
            }, funcConvert);

            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }

        /// <summary>
        /// Share-class text has no date or floor. After the authorization and empty-id checks, the
        /// fund id itself is the cache key in the ETFShareClass region.
        /// </summary>
        private static object RestGetUdfETFShareClassInformation(string callerName, string etfId, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string msgNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (msgNotAuthorized != string.Empty)
            {
                return msgNotAuthorized;
            }

            if (string.IsNullOrEmpty(etfId))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] parameters = { etfId };

            object result = CallRestFunction(callerName, parameters, etfId, CacheRegions.ETFShareClass, udfField, () =>
            {
                var repoApiRest = Utils.GetInstance().GetRestETFInstance();
                repoApiRest.ConnectionTimeout = ConnectionTimeout;

                // Unlike the NAV and quotes loaders, this one uses PrepareData from Main rather
                // than PrepareDataETF.
                return PrepareData(repoApiRest.UdfShareClassInformation(etfId), RequestFields.LIST_FIELDS_UDF_ETF_SHARE_CLASS_INFORMATION);
            }, funcConvert);

            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }

        /// <summary>
        /// Flattens a REST response into a string dictionary. A null response, a missing inner
        /// response or an empty body gives an empty dictionary without the "empty" marker.
        /// Otherwise only the last element of items is used, so when several rows come back the
        /// earlier ones are ignored.
        /// </summary>
        private static Dictionary<string, string> PrepareDataETF(Response resultUdfData, List<string> fields = null)
        {
            if (resultUdfData == null || resultUdfData.response == null || string.IsNullOrEmpty(resultUdfData.response.body))
            {
                return new Dictionary<string, string>();
            }

            var values = new Dictionary<string, string>();
            var items = resultUdfData.response.items;

            if (items != null && items.Count > 0)
            {
                values = items.Last();
            }

            // With no field list, the last row is returned as it is. An empty row gets the single
            // entry "empty" = "true".
            if (fields == null || fields.Count == 0)
            {
                if (values.Count == 0)
                {
                    values.Add("empty", "true");
                }

                return values;
            }
            else
            {
                // With a field list, every listed name appears in the result, defaulting to an
                // empty string. For example, fields nav and nav_usd with a last row holding only
                // nav = 12.5 give {nav: "12.5", nav_usd: ""}. A name repeated in fields makes Add
                // throw.
                var result = new Dictionary<string, string>();
                foreach (var item in fields)
                {
                    result.Add(item, string.Empty);

                    if (values.ContainsKey(item))
                    {
                        result[item] = values[item];
                    }
                }

                return result;
            }
        }
    }
}
