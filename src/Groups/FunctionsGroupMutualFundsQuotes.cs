/*
 * Exposes Excel worksheet functions that each fetch one field about a fund over REST and return it
 * to a cell. Each public function wraps a call to one of three private builders in a Func, hands
 * it to RunRest and passes what comes back through SendResultToExcel. The builders validate and
 * trim the inputs, format the date, and compose a field path and a result id from them before
 * calling CallRestPackageFunction. Numeric fields are run with ConvertResultToDouble, while name
 * and currency fields use the single-argument RunRest overload and keep their value unconverted.
 */
using ExcelDna.Integration;
using System;
using System.Reflection;
using GalnerelAddIn.Libs;
using ObneRen.Groups.Includes;

namespace ObneRen.Groups
{
    /// <summary>
    /// Static helpers used here without qualification, such as RunRest, SendResultToExcel,
    /// ConvertResultToDouble and CallRestPackageFunction, are reached through the Main base class.
    /// </summary>
    public class FunctionsGroupMutualFundsQuotes: Main
    {
        /// <summary>
        /// HelpTopic numbers run from 108 to 119 for most functions in this group, and 203 and 204
        /// are used for name and provider, so a new function needs a number that does not clash.
        /// </summary>
        [ExcelFunction(HelpTopic = "108")]
        public static object GalnerelMutualFundNAV(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date)
        {
            // The lambda defers building the request until RunRest invokes it. Only the field
            // suffix ("nav") differs from the two functions that follow.
            Func<RestFuncResult> fnc = () => PackagedGetExchangeTradedFundsNAV(MethodBase.GetCurrentMethod().Name, fundId, date, "nav");
            // ConvertResultToDouble is passed because the NAV value is numeric, and null fills
            // RunRest's third parameter.
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "109")]
        public static object GalnerelMutualFundNAVusd(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date)
        {
            Func<RestFuncResult> fnc = () => PackagedGetExchangeTradedFundsNAV(MethodBase.GetCurrentMethod().Name, fundId, date, "nav_usd");
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "110")]
        public static object GalnerelMutualFundShare(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date)
        {
            Func<RestFuncResult> fnc = () => PackagedGetExchangeTradedFundsNAV(
                MethodBase.GetCurrentMethod().Name, fundId, date,
                "nav_per_share");
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "111")]
        public static object GalnerelMutualFundNAVCurrency(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date)
        {
            Func<RestFuncResult> fnc = () => PackagedGetExchangeTradedFundsNAV(
                MethodBase.GetCurrentMethod().Name, fundId, date,
                "nav_currency_name");
            // Currency is a name rather than a number, so no converter is passed and the result
            // goes back unchanged.
            return SendResultToExcel(
                RunRest(fnc));
        }

        /// <summary>
        /// TradingFloorId is an int, so Excel has to supply a number. Values below 1 are rejected
        /// in PackagedGetExchangeTradedFundsQuotes.
        /// </summary>
        [ExcelFunction(HelpTopic = "112")]
        public static object GalnerelMutualFundHighPrice(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            Func<RestFuncResult> fnc = () => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name,
                fundId, date, tradingFloorId, "high");
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "113")]
        public static object GalnerelMutualFundLastPrice(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // The last price is read from the "close" field, not from a field named "last".
            Func<RestFuncResult> fnc =
                () => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name,
                    fundId, date, tradingFloorId, "close");
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "114")]
        public static object GalnerelMutualFundLowPrice(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            Func<RestFuncResult> fnc =
                () => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name,
                    fundId, date, tradingFloorId, "low");
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "115")]
        public static object GalnerelMutualFundOpenPrice(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            Func<RestFuncResult> fnc =
                () => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name,
                    fundId, date, tradingFloorId, "open");
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "116")]
        public static object GalnerelMutualFundVolume(
            [ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // Volume also goes through ConvertResultToDouble, so Excel receives it as a double
            // even when it is a whole count.
            Func<RestFuncResult> fnc =
                () => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name,
                    fundId, date, tradingFloorId, "volume");
            return SendResultToExcel(RunRest(fnc, ConvertResultToDouble, null));
        }

        [ExcelFunction(HelpTopic = "117")]
        public static object GalnerelMutualFundQuoteCurrency([ExcelArgument(Name = "FundID")] string fundId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            Func<RestFuncResult> fnc =
                () => PackagedGetExchangeTradedFundsQuotes(MethodBase.GetCurrentMethod().Name,
                    fundId, date, tradingFloorId, "trading_currency_name");
            // The trading currency is text, so RunRest is called without a converter.
            return SendResultToExcel(RunRest(fnc));
        }

        [ExcelFunction(HelpTopic = "118")]
        public static object GalnerelMutualFundInvestmentCategory(
            [ExcelArgument(Name = "FundID")] string fundId)
        {
            // Share-class functions take no date or trading floor. Only the fund id and the field
            // name select the value.
            Func<RestFuncResult> fnc = () => PackageGetExchangeTradedFundsShareClassInformation(
                MethodBase.GetCurrentMethod().Name, fundId, "investment_object_name");
            return SendResultToExcel(RunRest(fnc));
        }

        [ExcelFunction(HelpTopic = "119")]
        public static object GalnerelMutualFundInvestorLocations([ExcelArgument(Name = "FundID")] string fundId)
        {
            Func<RestFuncResult> fnc =
                () => PackageGetExchangeTradedFundsShareClassInformation(MethodBase.GetCurrentMethod().Name,
                    fundId, "geography_investment_name");
            return SendResultToExcel(RunRest(fnc));
        }

        [ExcelFunction(HelpTopic = "203")]
        public static object GalnerelMutualFundName([ExcelArgument(Name = "FundID")] string fundId)
        {
            Func<RestFuncResult> fnc = () => PackageGetExchangeTradedFundsShareClassInformation(
                MethodBase.GetCurrentMethod().Name, fundId, "name");
            return SendResultToExcel(
                RunRest(fnc));
        }

        [ExcelFunction(HelpTopic = "204")]
        public static object GalnerelMutualFundProvider([ExcelArgument(Name = "FundID")] string fundId)
        {
            Func<RestFuncResult> fnc = () => PackageGetExchangeTradedFundsShareClassInformation(
                MethodBase.GetCurrentMethod().Name, fundId, "amc_name");
            return SendResultToExcel(RunRest(fnc));
        }

        /// <summary>
        /// Returns RestFuncResult.Error before any REST call when the input is bad, otherwise
        /// delegates to CallRestPackageFunction with a NAV field path.
        /// </summary>
        private static RestFuncResult PackagedGetExchangeTradedFundsNAV(string callerName,
            string fundId, string date, string udfField)
        {
            DateTime dt;
            // Only a null or empty fundId is rejected here, so a whitespace-only id passes and
            // becomes empty after Trim. The date has to be non-blank and parse after trimming.
            if (string.IsNullOrEmpty(fundId) || string.IsNullOrWhiteSpace(date)
                || !Utils.TryParseAsDateTime(date.Trim(), out dt))
            {
                return RestFuncResult.Error;
            }

            string fdt;
            // The date is normalised to yyyy-MM-dd, so differently typed spellings of the same day
            // give the same arguments and result id. The boolean returned by TryDateFormat is not
            // checked.
            Utils.TryDateFormat(dt, "yyyy-MM-dd", out fdt);

            string fid = fundId.Trim();
            object[] functionArguments = { fid, fdt };
            string udfName = $"exchange_traded_funds/nav/{udfField}";
            // The result id joins the field path, trimmed id and formatted date with semicolons.
            // For example, fundId " F1 " with field "nav" gives
            // "exchange_traded_funds/nav/nav;F1;" followed by the formatted date.
            string resultId = $"{udfName};{fid};{fdt}";

            return CallRestPackageFunction(callerName, udfName, functionArguments, resultId);
        }

        private static RestFuncResult PackagedGetExchangeTradedFundsQuotes(string callerName,
            string fundId, string date, int tradingFloorId, string udfField)
        {
            DateTime dt;
            // Unlike the NAV builder, this one also rejects a fundId that is only whitespace.
            if (string.IsNullOrWhiteSpace(fundId) || string.IsNullOrWhiteSpace(date)
                || !Utils.TryParseAsDateTime(date.Trim(), out dt))
            {
                return RestFuncResult.Error;
            }

            string fdt;
            Utils.TryDateFormat(dt, "yyyy-MM-dd", out fdt);

            // The trading floor is checked only after the date has been parsed and formatted, so a
            // bad date and a floor of 0 both return the same Error.
            if (tradingFloorId < 1)
            {
                return RestFuncResult.Error;
            }

            string fid = fundId.Trim();
            // Argument order is id, floor, then date, and the result id below follows the same
            // order.
            object[] functionArguments = { fid, tradingFloorId, fdt };
            string udfName = $"exchange_traded_funds/quotes/{udfField}";
            // The floor is part of the result id, so the same fund and date on floors 1 and 3
            // produce distinct ids such as "...;F1;1;..." and "...;F1;3;...".
            string resultId = $"{udfName};{fid};{tradingFloorId};{fdt}";

            return CallRestPackageFunction(callerName, udfName, functionArguments, resultId);
        }

        private static RestFuncResult PackageGetExchangeTradedFundsShareClassInformation(string callerName,
            string fundId, string udfField)
        {
            // A null or empty id is the only input rejected, since there is no date or floor to
            // validate.
            if (string.IsNullOrEmpty(fundId))
            {
                return RestFuncResult.Error;
            }

            string fid = fundId.Trim();
            object[] functionArguments = { fid };
            string udfName = $"exchange_traded_funds/share_class_information/{udfField}";
            // The result id is just the field path and trimmed id. For example, "amc_name" with
            // fundId "F1" gives "exchange_traded_funds/share_class_information/amc_name;F1".
            string resultId = $"{udfName};{fid}";

            return CallRestPackageFunction(callerName, udfName, functionArguments, resultId);
        }
    }
}
