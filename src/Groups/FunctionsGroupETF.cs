using ObneRen.Groups.Includes;
using ExcelDna.Integration;
using System;
using System.Reflection;

namespace ObneRen.Groups
{
    /// <summary>
    /// Worksheet functions for exchange-traded fund data. Each one picks a service field (udfField)
    /// and lets a Packaged helper check inputs and build the request and cache id. The result then
    /// goes through RunRest and SendResultToExcel with a converter that matches the field:
    /// ConvertResultToDouble for numbers, ConvertResultToDateTime with FormatCellAsDateTime for
    /// dates, and no converter for text.
    /// </summary>
    public class FunctionsGroupETF : Includes.Main
    {
        [ExcelFunction(HelpTopic = "81")]
        public static object GalnerelETFNAV([ExcelArgument(Name = "EtfID")] string etfId,
                                            [ExcelArgument(Name = "Date")] string date)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsNAV(MethodBase.GetCurrentMethod().Name, etfId, date, "nav"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "82")]
        public static object GalnerelETFNAVusd([ExcelArgument(Name = "EtfID")] string etfId,
                                            [ExcelArgument(Name = "Date")] string date)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsNAV(MethodBase.GetCurrentMethod().Name, etfId, date, "nav_usd"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "83")]
        public static object GalnerelETFShare([ExcelArgument(Name = "EtfID")] string etfId,
                                            [ExcelArgument(Name = "Date")] string date)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsNAV(MethodBase.GetCurrentMethod().Name, etfId, date, "nav_per_share"), ConvertResultToDouble));
        }

        /// <summary>
        /// Currency name is text, so no converter is passed and the value reaches the cell as
        /// returned.
        /// </summary>
        [ExcelFunction(HelpTopic = "84")]
        public static object GalnerelETFNAVCurrency([ExcelArgument(Name = "EtfID")] string etfId,
                                            [ExcelArgument(Name = "Date")] string date)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsNAV(MethodBase.GetCurrentMethod().Name, etfId, date, "nav_currency_name")));
        }

        /// <summary>
        /// Quote functions also take a trading floor, because one fund has separate quotes per
        /// venue. A floor id below 1 gives Error.
        /// </summary>
        [ExcelFunction(HelpTopic = "85")]
        public static object GalnerelETFHighPrice(    [ExcelArgument(Name = "EtfID")] string etfId,
                                                    [ExcelArgument(Name = "Date")] string date,
                                                    [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name, etfId, date, tradingFloorId, "high"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "86")]
        public static object GalnerelETFLastPrice([ExcelArgument(Name = "EtfID")] string etfId,
                                                [ExcelArgument(Name = "Date")] string date,
                                                [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name, etfId, date, tradingFloorId, "close"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "87")]
        public static object GalnerelETFLowPrice([ExcelArgument(Name = "EtfID")] string etfId,
                                            [ExcelArgument(Name = "Date")] string date,
                                            [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name, etfId, date, tradingFloorId, "low"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "88")]
        public static object GalnerelETFOpenPrice([ExcelArgument(Name = "EtfID")] string etfId,
                                                [ExcelArgument(Name = "Date")] string date,
                                                [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name, etfId, date, tradingFloorId, "open"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "89")]
        public static object GalnerelETFVolume([ExcelArgument(Name = "EtfID")] string etfId,
                                                [ExcelArgument(Name = "Date")] string date,
                                                [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name, etfId, date, tradingFloorId, "volume"), ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "90")]
        public static object GalnerelETFQuoteCurrency([ExcelArgument(Name = "EtfID")] string etfId,
                                                [ExcelArgument(Name = "Date")] string date,
                                                [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name, etfId, date, tradingFloorId, "trading_currency_name")));
        }

        [ExcelFunction(HelpTopic = "91")]
        public static object GalnerelETFInvestmentCategory([ExcelArgument(Name = "EtfID")] string etfId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackageGetExchangeTradedFundsShareClassInformation(MethodBase.GetCurrentMethod().Name, etfId, "investment_object_name")));
        }

        [ExcelFunction(HelpTopic = "92")]
        public static object GalnerelETFInvestorLocations([ExcelArgument(Name = "EtfID")] string etfId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackageGetExchangeTradedFundsShareClassInformation(MethodBase.GetCurrentMethod().Name, etfId, "geography_investment_name")));
        }

        [ExcelFunction(HelpTopic = "93")]
        public static object GalnerelETFName([ExcelArgument(Name = "EtfID")] string etfId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackageGetExchangeTradedFundsShareClassInformation(MethodBase.GetCurrentMethod().Name, etfId, "name")));
        }

        [ExcelFunction(HelpTopic = "94")]
        public static object GalnerelETFProvider([ExcelArgument(Name = "EtfID")] string etfId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackageGetExchangeTradedFundsShareClassInformation(MethodBase.GetCurrentMethod().Name, etfId, "amc_name")));
        }

        /// <summary>
        /// DateRule defaults to PREV here, and the helper also uses PREV when an empty value
        /// arrives, so leaving the argument out and passing "" behave alike.
        /// </summary>
        [ExcelFunction(HelpTopic = "95")]
        public static object GalnerelETFExdividendDate([ExcelArgument(Name = "EtfID")]string etfId,
                                           [ExcelArgument(Name = "Date")]string date,
                                           [ExcelArgument(Name = "DateRule", Description = "optional")]string dateRule = "PREV")
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsDividends(MethodBase.GetCurrentMethod().Name, etfId, date, dateRule, "ex_date"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        [ExcelFunction(HelpTopic = "96")]
        public static object GalnerelETFRecordDate([ExcelArgument(Name = "EtfID")]string etfId,
                                           [ExcelArgument(Name = "Date")]string date,
                                           [ExcelArgument(Name = "DateRule", Description = "optional")]string dateRule = "PREV")
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsDividends(MethodBase.GetCurrentMethod().Name, etfId, date, dateRule, "record_date"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        [ExcelFunction(HelpTopic = "97")]
        public static object GalnerelETFPayableDate([ExcelArgument(Name = "EtfID")]string etfId,
                                           [ExcelArgument(Name = "Date")]string date,
                                           [ExcelArgument(Name = "DateRule", Description = "optional")]string dateRule = "PREV")
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsDividends(MethodBase.GetCurrentMethod().Name, etfId, date, dateRule, "payable_date"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        [ExcelFunction(HelpTopic = "98")]
        public static object GalnerelETFDistributionAmount([ExcelArgument(Name = "EtfID")]string etfId,
                                           [ExcelArgument(Name = "Date")]string date,
                                           [ExcelArgument(Name = "DateRule", Description = "optional")]string dateRule = "PREV")
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsDividends(MethodBase.GetCurrentMethod().Name, etfId, date, dateRule, "distribution_amount"), ConvertResultToDouble));
        }

        /// <summary>
        /// Date and rule are fixed here so the cell needs only EtfID. The fixed date still goes
        /// through TryParseAsDateTime, and if it does not parse this function always returns Error.
        /// </summary>
        [ExcelFunction(HelpTopic = "201")]
        public static object GalnerelETFDistributionAmountCurrency([ExcelArgument(Name = "EtfID")]string etfId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsDividends(MethodBase.GetCurrentMethod().Name, etfId, "15.12.1024", "FOLL", "currency_name")));
        }

        [ExcelFunction(HelpTopic = "202")]
        public static object GalnerelETFMainTradingFloorName([ExcelArgument(Name = "EtfID")] string etfId)
        {
            // Client requirement: always send into excel
            // Find the detailed log in report. There may be any reason of data requirement faults.
            return SendResultToExcel(RunRest(() => PackagedGetExchangeTradedFundsTradingGround(MethodBase.GetCurrentMethod().Name, etfId, "trading_ground_name")));
        }

        #region NAV FUNCTIONS
        /// <summary>
        /// Returns Error before any request when etfId is null or empty, or when date is blank or
        /// does not parse.
        /// </summary>
        static RestFuncResult PackagedGetExchangeTradedFundsNAV(string callerName, string etfId, string date, string udfField)
        {
            DateTime parsedDate;
            if (string.IsNullOrEmpty(etfId) || string.IsNullOrWhiteSpace(date) || !GalnerelAddIn.Libs.Utils.TryParseAsDateTime(date.Trim(), out parsedDate))
            {
                return RestFuncResult.Error;
            }

            
            // The date is reformatted to yyyy-MM-dd, so every spelling the parser accepts for the
            // same day gives the same request and the same cache id.
            string formattedDate;
            GalnerelAddIn.Libs.Utils.TryDateFormat(parsedDate, "yyyy-MM-dd", out formattedDate);

            // The trimmed id is used in both the request and the cache id, so "ABC" and " ABC "
            // share one cache entry.
            string securityId = etfId.Trim();
            object[] dataSourceFunctionParams = new object[] { securityId, formattedDate };
            // The field is part of dataSourceFunction, so nav and nav_usd for the same fund and day are
            // cached apart. Example: field nav, fund ABC and a date parsed as 11 August 2015 give
            // id "exchange_traded_funds/nav/nav;ABC;2015-08-11".
            string dataSourceFunction = "exchange_traded_funds/nav/" + udfField;
            string id = string.Format("{0};{1};{2}", dataSourceFunction, securityId, formattedDate);

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }
        #endregion

        #region EXCHANGE TRADED FUNDS SHARE CLASS QUOTES FUNCTIONS
        static RestFuncResult PackagedGetExchangeTradedFundsQuotes(string callerName, string etfId, string date, int tradingFloorId, string udfField)
        {
            DateTime parsedDate;
            if (string.IsNullOrWhiteSpace(etfId) || string.IsNullOrWhiteSpace(date) || !GalnerelAddIn.Libs.Utils.TryParseAsDateTime(date.Trim(), out parsedDate))
            {
                return RestFuncResult.Error;
            }

            string formattedDate;
            GalnerelAddIn.Libs.Utils.TryDateFormat(parsedDate, "yyyy-MM-dd", out formattedDate);

            // Zero and negative floor ids never reach the service.
            if (tradingFloorId < 1)
            {
                return RestFuncResult.Error;
            }

            string securityId = etfId.Trim();
            // Request parameters go in the order security, floor, date, and the cache id follows
            // the same order.
            object[] dataSourceFunctionParams = new object[] { securityId, tradingFloorId, formattedDate };
            string dataSourceFunction = "exchange_traded_funds/quotes/" + udfField;
            // The floor id is part of the cache key, so quotes from different venues for the same
            // fund and day do not overwrite each other.
            string id = string.Format("{0};{1};{2};{3}", dataSourceFunction, securityId, tradingFloorId, formattedDate);

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }
        #endregion

        #region EXCHANGE TRADED FUNDS SHARE CLASS INFORMATION
        /// <summary>
        /// Share-class details take no date. The cache id is field plus security only, so one entry
        /// serves every call for that fund and field.
        /// </summary>
        static RestFuncResult PackageGetExchangeTradedFundsShareClassInformation(string callerName, string etfId, string udfField)
        {
            if (string.IsNullOrEmpty(etfId))
            {
                return RestFuncResult.Error;
            }

            string securityId = etfId.Trim();
            object[] dataSourceFunctionParams = new object[] { securityId };
            string dataSourceFunction = "exchange_traded_funds/share_class_information/" + udfField;
            string id = dataSourceFunction + ";" + securityId;

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }
        #endregion

        #region EXCHANGE TRADED FUNDS DIVIDENDS
        static RestFuncResult PackagedGetExchangeTradedFundsDividends(string callerName, string etfId, string date, string dateRule, string udfField)
        {
            DateTime parsedDate;
            if (string.IsNullOrWhiteSpace(etfId) ||
                string.IsNullOrWhiteSpace(date) ||
                !GalnerelAddIn.Libs.Utils.TryParseAsDateTime(date.Trim(), out parsedDate))
            {
                return RestFuncResult.Error;
            }

            string formattedDate;
            GalnerelAddIn.Libs.Utils.TryDateFormat(parsedDate, "yyyy-MM-dd", out formattedDate);

            // An empty rule falls back to PREV. Other values are trimmed and upper-cased, so "
            // foll" is accepted as FOLL. Anything other than NA, PREV or FOLL returns Error.
            string formattedDateRule = string.IsNullOrEmpty(dateRule) ? "PREV" : dateRule.Trim().ToUpper();
            if (formattedDateRule != "NA" && formattedDateRule != "PREV" && formattedDateRule != "FOLL")
            {
                return RestFuncResult.Error;
            }

            string securityId = etfId.Trim();
            object[] dataSourceFunctionParams = new object[] { securityId, formattedDate, formattedDateRule };
            string dataSourceFunction = "exchange_traded_funds/eft_share_classes_dividends_ondate/" + udfField;
            // The rule is part of the cache id, so the same fund and date under different rules
            // are cached separately.
            string id = string.Format("{0};{1};{2};{3}", dataSourceFunction, securityId, formattedDate, formattedDateRule);

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }
        #endregion

        #region EXCHANGE TRADED FUNDS TRADING GROUND
        /// <summary>
        /// The main trading venue takes no date. A null or blank etfId gives Error.
        /// </summary>
        static RestFuncResult PackagedGetExchangeTradedFundsTradingGround(string callerName, string etfId, string udfField)
        {
            if (string.IsNullOrWhiteSpace(etfId))
            {
                return RestFuncResult.Error;
            }

            string securityId = etfId.Trim();
            object[] dataSourceFunctionParams = new object[] { securityId };
            string dataSourceFunction = "exchange_traded_funds/share_classes_main_trading_ground/" + udfField;
            string id = dataSourceFunction + ";" + securityId;

            return CallRestPackageFunction(callerName, dataSourceFunction, dataSourceFunctionParams, id);
        }
        #endregion
    }
}
