/*
 * Turns bond identifiers, dates and trading-floor ids typed in Excel cells into requests to a bond
 * calculation REST service, and returns the answers as cell values. Each worksheet function may
 * pick a service field, then hands RunRest a lambda, a converter and a formatter, and passes the
 * result to SendResultToExcel. The lambdas call one of four private helpers. Each helper checks
 * the bond id, trims it, normalises the date and floor where it uses them, and builds a request
 * path and an id string before calling CallRestPackageFunction. Floor names instead come from a
 * dictionary list loaded through CallRestFunction. The class holds no fields, so every call is
 * independent.
 */
#region Using directives

using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Reflection;
using GalnerelAddIn.Libs;
using GalnerelAddIn.REST;
using GalnerelAddIn.REST.Cache;
using GalnerelAddIn.REST.Helpers;
using GalnerelAddIn.REST.Includes;
using ObneRen.Libs;
using ObneRen.Libs.Validators;

#endregion

namespace ObneRen.Groups
{
    /// <summary>
    /// Static Excel functions grouped by region: trading-system quotes, realtime list quotes,
    /// coupon and amortization data, and floor names. RunRest, SendResultToExcel, the converters,
    /// the formatters and CallRestPackageFunction are called without qualification and come through
    /// the base class Includes.Main.
    /// </summary>
    public class FunctionsGroupTradingSystemQuotes : Includes.Main
    {
        #region Торговая информация ТС

        #region GalnerelTradingVolume

        /// <summary>
        ///     Объем торгов в указанный день по данным торговой системы (План), в млн. Выкупов нет.
        /// </summary>
        [ExcelFunction(HelpTopic = "170")]
        public static object GalnerelTradingVolume(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP,
            [ExcelArgument("Period", Description = "optional")]
            int period = (int) EPeriod.Day)
        {
            // udfField is read only on the turnover-metrics path. When period is Day it stays
            // empty but is never sent, because the Day lookup uses a fixed field name instead.
            string udfField = string.Empty;

            // Every accepted period ends in the Day case, and the value of period then decides
            // which service is called. Example: Week sets "turnover_7days" and jumps to Day.
            // Period is still Week, so the lambda calls the turnover-metrics helper with that
            // field rather than the daily quote helper.
            switch (period)
            {
                // Default must be rewritten to Day before the jump. Otherwise the Day branch would
                // see a period other than Day and call the turnover-metrics helper with the empty
                // udfField, giving the path "bondcalc/bond_turnover_metrics/".
                case (int) EPeriod.Default:
                    period = (int) EPeriod.Day;
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Week:
                    udfField = "turnover_7days";
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Month1:
                    udfField = "turnover_30days";
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Month3:
                    udfField = "turnover_90days";
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Day:
                {
                    // For a single day the field is the fixed name GalnerelTradingVolume on
                    // udf_bond_tsq. For the multi-day windows it is the chosen window field on
                    // bond_turnover_metrics. Both helpers receive the same bond, date and floor,
                    // and both can return Error or NoData before any request is made.
                    RestFuncResult result = RunRest(() => period == (int) EPeriod.Day
                        ? PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date,
                            tradingFloorId, "GalnerelTradingVolume")
                        : PackagedGetBondcalcBondTurnoverMetrics(MethodBase.GetCurrentMethod().Name, bondId,
                            date, tradingFloorId, udfField), ConvertResultToDouble, FormatCellAsIntNumeric);

                    // Only a double result is narrowed. An Error or NoData result keeps its value.
                    // The cast to long drops the fraction toward zero, so 1234.9 becomes 1234 and
                    // -0.5 becomes 0, and the cell then holds a whole number.
                    if (result.Value is double)
                    {
                        double value = (double) result.Value;
                        result.Value = (long) value;
                    }

                    return SendResultToExcel(result);
                }
                // Any period outside the five listed values returns the shared Error result, and
                // no request is made.
                default:
                    return SendResultToExcel(RestFuncResult.Error);
            }
        }

        #endregion

        #region GalnerelDealsNumber

        /// <summary>
        ///     Число сделок в указанный день (согласно данным торговой системы). Выкупы не учитываются.
        /// </summary>
        [ExcelFunction(HelpTopic = "171")]
        public static object GalnerelDealsNumber(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP,
            [ExcelArgument("Period", Description = "optional")]
            int period = (int) EPeriod.Day)
        {
            // Stays empty on the Day path and is only read by the turnover-metrics helper.
            string udfField = string.Empty;

            // Same period mapping as GalnerelTradingVolume. Default becomes Day, and the multi-day
            // periods set a field and jump into the Day branch.
            switch (period)
            {
                case (int) EPeriod.Default:
                    period = (int) EPeriod.Day;
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Week:
                    udfField = "number_of_trades_7days";
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Month1:
                    udfField = "number_of_trades_30days";
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Month3:
                    udfField = "number_of_trades_90days";
                    goto case (int) EPeriod.Day;
                case (int) EPeriod.Day:
                    // The Day lookup sends the fixed field GalnerelDealsNumber. Conversion goes
                    // straight to long through ConvertResultToLong, so unlike the volume function
                    // there is no truncation step after RunRest. false is passed as the second
                    // argument of SendResultToExcel.
                    return
                        SendResultToExcel(
                            RunRest(() => period == (int) EPeriod.Day
                                ? PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date,
                                    tradingFloorId, "GalnerelDealsNumber")
                                : PackagedGetBondcalcBondTurnoverMetrics(MethodBase.GetCurrentMethod().Name, bondId,
                                    date, tradingFloorId, udfField), ConvertResultToLong, FormatCellAsIntNumeric),
                            false);
                // Periods outside the listed set return Error without calling either helper.
                default:
                    return SendResultToExcel(RestFuncResult.Error);
            }
        }

        #endregion

        #region GalnerelMeanTradingVolume

        /// <summary>
        ///     Средняя ежедневная торговля за последние n дней (по умолчанию - 7 дней) в млн руб
        /// </summary>
        [ExcelFunction(HelpTopic = "218")]
        public static object GalnerelMeanTradingVolume(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP,
            [ExcelArgument("Period", Description = "optional")]
            int period = (int) EPeriod.Week)
        {
            // Every accepted period assigns this before use, and the other periods return early,
            // so the request never carries an empty field.
            string udfField = string.Empty;

            // Default and Week share the 7-day field, so an omitted period and an explicit Default
            // give the same request. There is no Day case: a period of Day falls to default and
            // returns Error.
            switch (period)
            {
                case (int) EPeriod.Week:
                case (int) EPeriod.Default:
                    udfField = "mean_turnover_7days";
                    break;
                case (int) EPeriod.Month1:
                    udfField = "mean_turnover_30days";
                    break;
                case (int) EPeriod.Month3:
                    udfField = "mean_turnover_90days";
                    break;
                // Reached by Day and by any unknown value. No request is made.
                default:
                    return SendResultToExcel(RestFuncResult.Error);
            }

            // Always uses the turnover-metrics service, never udf_bond_tsq, so the date only
            // anchors the window. A Redemption floor still ends in NoData inside the helper.
            RestFuncResult result = RunRest(
                () =>
                    PackagedGetBondcalcBondTurnoverMetrics(MethodBase.GetCurrentMethod().Name, bondId, date,
                        tradingFloorId, udfField), ConvertResultToDouble, FormatCellAsIntNumeric);

            // Same truncation as GalnerelTradingVolume: a mean of 15.75 reaches the cell as 15. A
            // non-double result, such as an error, passes through unchanged.
            if (result.Value is double)
            {
                double value = (double) result.Value;
                result.Value = (long) value;
            }

            return SendResultToExcel(result);
        }

        #endregion

        #region GalnerelAskPrice

        /// <summary>
        ///     Цена предложения ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "152")]
        public static object GalnerelAskPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // The service field is this function's own name. The value is converted to double with
            // no cell formatter, and false is passed as the second argument of SendResultToExcel.
            // Date must be non-blank and parseable, or the helper returns Error before any
            // request.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelAskPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelAskYTP

        /// <summary>
        ///     Ставка по цене предложения ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "153")]
        public static object GalnerelAskYTP(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Yield-type values are formatted as percent, and SendResultToExcel gets only the
            // result. The omitted floor defaults to Galnerel_OTC_DP, and the helper also remaps
            // any id below Galnerel_MICEX_B to it.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelAskYTP"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelAskYTM

        /// <summary>
        ///     Доходность к погашению по цене предложения ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "154")]
        public static object GalnerelAskYTM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Same request shape as GalnerelAskYTP, with the field GalnerelAskYTM. Two calls that
            // differ only in how the date was typed reach the same id once the helper reformats
            // the date.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelAskYTM"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelBidPrice

        /// <summary>
        ///     Цена спроса ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "155")]
        public static object GalnerelBidPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Bid-side counterpart of GalnerelAskPrice: a double with no formatter and false as
            // the second argument. Choosing the Redemption floor yields NoData without a request.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelBidPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelBidYTP

        /// <summary>
        ///     Ставка по цене спроса ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "156")]
        public static object GalnerelBidYTP(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Percent-formatted bid rate sent under the field GalnerelBidYTP, with no second
            // argument to SendResultToExcel.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelBidYTP"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelBidYTM

        /// <summary>
        ///     Доходность к погашению по цене спроса ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "157")]
        public static object GalnerelBidYTM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Percent-formatted bid yield to maturity sent under the field GalnerelBidYTM. A blank
            // bond id returns Error before the date is even parsed.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelBidYTM"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelIndicativePrice

        /// <summary>
        ///     Индикативная цена ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "158")]
        public static object GalnerelIndicativePrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Price-type value with no formatter and false as the second argument, like the other
            // price functions in this region.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelIndicativePrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelAvgPrice

        /// <summary>
        ///     Средневзвешенная цена за день ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "159")]
        public static object GalnerelAvgPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Same as GalnerelIndicativePrice apart from the field GalnerelAvgPrice. The id
            // differs only in its path part, so each field has its own id per bond, floor and day.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelAvgPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelIndicativeYTP

        /// <summary>
        ///     Ставка индикативной цены
        /// </summary>
        [ExcelFunction(HelpTopic = "160")]
        public static object GalnerelIndicativeYTP(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // The service field is GalnerelIndicativePriceYTP, which is not this function's own
            // name. The string is sent exactly as written.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelIndicativePriceYTP"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelIndicativeYTM

        /// <summary>
        ///     Доходность к погашению по индикативной цене
        /// </summary>
        [ExcelFunction(HelpTopic = "161")]
        public static object GalnerelIndicativeYTM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // The service field is GalnerelIndicativePriceYTM and is sent as written, not derived
            // from the function name.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelIndicativePriceYTM"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelDurationToPutCall

        /// <summary>
        ///     Дюрация оферты
        /// </summary>
        [ExcelFunction(HelpTopic = "162")]
        public static object GalnerelDurationToPutCall(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // The function name says PutCall, but the service field sent is
            // GalnerelDurationToCallPut.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelDurationToCallPut"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelDuration

        /// <summary>
        ///     Дюрация (размерность - количество лет)
        /// </summary>
        [ExcelFunction(HelpTopic = "163")]
        public static object GalnerelDuration(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Duration is converted to double and shown without a formatter. Unlike the price
            // functions, SendResultToExcel gets only the result here.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelDuration"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelLastPrice

        /// <summary>
        ///     Цена последнейтранзакции ТС (План)
        /// </summary>
        [ExcelFunction(HelpTopic = "164")]
        public static object GalnerelLastPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Price-type value under the field GalnerelLastPrice, with no formatter and false as
            // the second argument.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelLastPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelLastYTP

        /// <summary>
        ///     Ставка последней транзакции
        /// </summary>
        [ExcelFunction(HelpTopic = "165")]
        public static object GalnerelLastYTP(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Percent-formatted rate under the field GalnerelLastYTP.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelLastYTP"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelLastYTM

        /// <summary>
        ///     Доходность к погашению по цене последней транзакции
        /// </summary>
        [ExcelFunction(HelpTopic = "166")]
        public static object GalnerelLastYTM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Percent-formatted yield under the field GalnerelLastYTM, with only the result passed
            // to SendResultToExcel.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelLastYTM"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelClosePrice

        /// <summary>
        ///     Цена закрытия
        /// </summary>
        [ExcelFunction(HelpTopic = "167")]
        public static object GalnerelClosePrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Price-type value under the field GalnerelClosePrice, with false as the second
            // argument.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelClosePrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelCloseYTP

        /// <summary>
        ///     Ставка по цене закрытия
        /// </summary>
        [ExcelFunction(HelpTopic = "168")]
        public static object GalnerelCloseYTP(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Percent-formatted rate under the field GalnerelCloseYTP.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelCloseYTP"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelCloseYTM

        /// <summary>
        ///     Доходность к погашению по цене закрытия
        /// </summary>
        [ExcelFunction(HelpTopic = "169")]
        public static object GalnerelCloseYTM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Percent-formatted yield under the field GalnerelCloseYTM, built the same way as the
            // other dated yield functions.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date,
                                tradingFloorId,
                                "GalnerelCloseYTM"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelAdmittedPrice

        /// <summary>
        ///     Цена допуска
        /// </summary>
        [ExcelFunction(HelpTopic = "172")]
        public static object GalnerelAdmittedPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // No default floor here, because the argument is required. A value below
            // Galnerel_MICEX_B returns #N/A without a request. The helper would otherwise replace
            // it with Galnerel_OTC_DP.
            if (tradingFloorId < ((int) ETradingGround.Galnerel_MICEX_B))
                return ExcelError.ExcelErrorNA;

            // Past the guard, the helper's remapping of low floor ids can no longer apply, so the
            // request and id always carry the floor the caller gave. The value is a price with no
            // formatter and false as the second argument.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelAdmittedPrice"), ConvertResultToDouble,
                    null), false);
        }

        #endregion

        #region GalnerelIndicativeCY

        /// <summary>
        ///     Текущая доходность (по индикативной цене)
        /// </summary>
        [ExcelFunction(HelpTopic = "173")]
        public static object GalnerelIndicativeCY(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Percent-formatted value under the field GalnerelIndicativeCY. The floor is optional
            // here, unlike GalnerelAdmittedPrice and GalnerelMarketPrice.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelIndicativeCY"), ConvertResultToDouble, FormatCellAsPercent));
        }

        #endregion

        #region GalnerelMarketPrice

        /// <summary>
        ///     Цена маркет-мейкеров
        /// </summary>
        [ExcelFunction(HelpTopic = "174")]
        public static object GalnerelMarketPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Same guard as GalnerelAdmittedPrice. Floors below Galnerel_MICEX_B give #N/A rather
            // than the default floor's market price.
            if (tradingFloorId < ((int) ETradingGround.Galnerel_MICEX_B))
                return ExcelError.ExcelErrorNA;

            // After the guard, the request carries the caller's floor unchanged. The value is a
            // price, with no formatter and false as the second argument.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date,
                                tradingFloorId,
                                "GalnerelMarketPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelMinPrice

        /// <summary>
        ///     Цена минимальной сделки
        /// </summary>
        [ExcelFunction(HelpTopic = "175")]
        public static object GalnerelMinPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Price-type value under the field GalnerelMinPrice, with no formatter and false as
            // the second argument.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelMinPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelMaxPrice

        /// <summary>
        ///     Цена максимальной сделки
        /// </summary>
        [ExcelFunction(HelpTopic = "176")]
        public static object GalnerelMaxPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Price-type value under the field GalnerelMaxPrice, shaped like GalnerelMinPrice.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelMaxPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelOpenPrice

        /// <summary>
        ///     Цена открытия сессии
        /// </summary>
        [ExcelFunction(HelpTopic = "177")]
        public static object GalnerelOpenPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Price-type value under the field GalnerelOpenPrice, with no formatter and false as
            // the second argument.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "GalnerelOpenPrice"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelModifiedDurationToMaturity

        /// <summary>
        ///     Модифицированная дюрация к погашению по индикативной цене
        /// </summary>
        [ExcelFunction(HelpTopic = "178")]
        public static object GalnerelModifiedDurationToMaturity(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // The service field is ModifiedDurationToMaturityIndicative, not the function name. It
            // has no Galnerel prefix and is sent exactly as written.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "ModifiedDurationToMaturityIndicative"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelModifiedDurationToPutCall

        /// <summary>
        ///     Модифицированная дюрация к оферте по индикативной цене
        /// </summary>
        [ExcelFunction(HelpTopic = "179")]
        public static object GalnerelModifiedDurationToPutCall(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Field ModifiedDurationToPutCallIndicative is sent as written. The value is a double
            // with no formatter and false as the second argument.
            return SendResultToExcel(
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "ModifiedDurationToPutCallIndicative"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelZSpread

        /// <summary>
        ///     Z-SPREAD
        /// </summary>
        [ExcelFunction(HelpTopic = "215")]
        public static object GalnerelZSpread(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP,
            [ExcelArgument("CalcTo", Description = "optional")]
            int calcTo = (int) EDatasetType.ZSpread)
        {
            // Always set by one of the three accepted cases before use. Any other calcTo returns
            // early.
            string udfField = string.Empty;

            // The default calcTo ZSpread selects z_spread. ZSpreadIstrip selects z_spread_g_curve
            // and ZSpreadSwaps selects z_spread_swap_curve. Any other dataset type returns Error
            // with no request. Because the field is part of the id, each variant gets its own id.
            switch (calcTo)
            {
                case (int) EDatasetType.ZSpread:
                    udfField = "z_spread";
                    break;
                case (int) EDatasetType.ZSpreadIstrip:
                    udfField = "z_spread_g_curve";
                    break;
                case (int) EDatasetType.ZSpreadSwaps:
                    udfField = "z_spread_swap_curve";
                    break;
                default:
                    return SendResultToExcel(RestFuncResult.Error);
            }

            // The only call in this class that passes true as the second argument of
            // SendResultToExcel. The price functions pass false, and the others pass nothing.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date,
                                tradingFloorId, udfField),
                        ConvertResultToDouble, null), true);
        }

        #endregion

        #region GalnerelFRNDM

        /// <summary>
        ///     Дисконтная маржа FRN
        /// </summary>
        [ExcelFunction(HelpTopic = "216")]
        public static object GalnerelFRNDM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Requests discount_margin_frn with no formatter. The raw double is rounded below
            // before it reaches the cell.
            RestFuncResult result =
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "discount_margin_frn"), ConvertResultToDouble, null);

            // Rounding applies only to a successful, non-null double. Error and NoData results go
            // to Excel untouched.
            if (result.Status == ERestFuncStatus.Success && result.Value != null)
            {
                if (result.Value is double)
                {
                    double value = (double) result.Value;
                    // The double is cast to decimal and rounded to two places with the default
                    // midpoint-to-even rule, so 12.345 becomes 12.34 and 12.355 becomes 12.36. The
                    // cell then receives a decimal, not a double. The decimal cast throws
                    // OverflowException for NaN, infinity or magnitudes beyond decimal's range.
                    result.Value = Math.Round((decimal) value, 2);
                }
            }

            return SendResultToExcel(result);
        }

        #endregion

        #region GalnerelFRNYTMest

        /// <summary>
        ///     Расчетная доходность FRN
        /// </summary>
        [ExcelFunction(HelpTopic = "217")]
        public static object GalnerelFRNYTMest(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date")]
            string date,
            [ExcelArgument("TradingFloorId", Description = "optional")]
            int tradingFloorId = (int) ETradingGround.Galnerel_OTC_DP)
        {
            // Requests ytm_est_frn with percent formatting, unlike the discount margin, which has
            // no formatter.
            RestFuncResult result =
                RunRest(
                    () =>
                        PackagedGetBondcalcUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId,
                            "ytm_est_frn"), ConvertResultToDouble, FormatCellAsPercent);

            if (result.Status == ERestFuncStatus.Success && result.Value != null)
            {
                if (result.Value is double)
                {
                    double value = (double) result.Value;
                    // Rounds to three places, again midpoint-to-even: 0.08765 becomes 0.088 and
                    // 0.0625 becomes 0.062. As in GalnerelFRNDM, the value is stored back as a
                    // decimal.
                    result.Value = Math.Round((decimal) value, 3);
                }
            }

            return SendResultToExcel(result);
        }

        #endregion

        #endregion

        #region Котировки РТС-Лист

        #region GalnerelOnlineAskPrice

        /// <summary>
        ///     Лучшая цена предложения РТС-Лист
        /// </summary>
        [ExcelFunction(HelpTopic = "180")]
        public static object GalnerelOnlineAskPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Realtime lookup: there is no date argument, and the floor is required with no
            // default. The service field selling_quote is snake-case rather than the function
            // name. The value is a price with no formatter and false as the second argument.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "selling_quote"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelOnlineAskYTM

        /// <summary>
        ///     Доходность к погашению по лучшей цене предложения РТС-Лист
        /// </summary>
        [ExcelFunction(HelpTopic = "181")]
        public static object GalnerelOnlineAskYTM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Field ytm_offer with percent formatting. As with the other realtime functions, false
            // is passed as the second argument even for yields.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "ytm_offer"), ConvertResultToDouble, FormatCellAsPercent), false);
        }

        #endregion

        #region GalnerelOnlineAskYTP

        /// <summary>
        ///     Ставка оферты по лучшей цене предложения РТС-Лист
        /// </summary>
        [ExcelFunction(HelpTopic = "182")]
        public static object GalnerelOnlineAskYTP(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Field yto_offer, percent-formatted. The id holds only path, bond and floor, so calls
            // for the same bond and floor share one id at any time of day.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "yto_offer"), ConvertResultToDouble, FormatCellAsPercent), false);
        }

        #endregion

        #region GalnerelOnlineBidPrice

        /// <summary>
        ///     Лучшая цена спроса РТС-Лист
        /// </summary>
        [ExcelFunction(HelpTopic = "183")]
        public static object GalnerelOnlineBidPrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Bid-side realtime price under buying_quote, with no formatter.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "buying_quote"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelOnlineBidYTM

        /// <summary>
        ///     Доходность к погашению по лучшей цене спроса РТС-Лист
        /// </summary>
        [ExcelFunction(HelpTopic = "184")]
        public static object GalnerelOnlineBidYTM(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Field ytm_bid with percent formatting. A Redemption floor gives NoData before any
            // request.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "ytm_bid"), ConvertResultToDouble, FormatCellAsPercent), false);
        }

        #endregion

        #region GalnerelOnlineBidYTP

        /// <summary>
        ///     Ставка оферты по лучшей цене спроса РТС-Лист
        /// </summary>
        [ExcelFunction(HelpTopic = "185")]
        public static object GalnerelOnlineBidYTP(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Field yto_bid with percent formatting and false as the second argument.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "yto_bid"), ConvertResultToDouble, FormatCellAsPercent), false);
        }

        #endregion

        #region GalnerelOnlineIndicativePrice

        /// <summary>
        ///     Индикативная цена РТС-Лист
        /// </summary>
        [ExcelFunction(HelpTopic = "186")]
        public static object GalnerelOnlineIndicativePrice(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Field indicative_price, a double with no formatter.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "indicative_price"), ConvertResultToDouble, null), false);
        }

        #endregion

        #region GalnerelOnlineIndicativeYield

        /// <summary>
        ///     Доходность по индикативной цене РТС
        /// </summary>
        [ExcelFunction(HelpTopic = "187")]
        public static object GalnerelOnlineIndicativeYield(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // Field indicative_yield with percent formatting. This is the last realtime function,
            // and all eight in this region use PackagedGetBondcalcUdfBondTsqRt.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId,
                                "indicative_yield"), ConvertResultToDouble, FormatCellAsPercent), false);
        }

        #endregion

        #endregion

        #region Купоны и выплаты

        #region GalnerelPreviousCouponDate

        /// <summary>
        ///     Дата предыдущего купона
        /// </summary>
        [ExcelFunction(HelpTopic = "188")]
        public static object GalnerelPreviousCouponDate(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Date is optional: a blank or whitespace date makes the helper use the current local
            // date, and an unparseable date gives Error. The result is converted to a date and
            // formatted as one.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelPreviousCouponDate"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        #endregion

        #region GalnerelCouponDate

        /// <summary>
        ///     Дата следующей купонной выплаты
        /// </summary>
        [ExcelFunction(HelpTopic = "189")]
        public static object GalnerelCouponDate(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Same request shape as GalnerelPreviousCouponDate with the field GalnerelCouponDate.
            // No trading floor is involved for bond properties.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelCouponDate"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        #endregion

        #region GalnerelPreviousCouponSum

        /// <summary>
        ///     Сумма выплаченного купонного дохода на текущий период
        /// </summary>
        [ExcelFunction(HelpTopic = "190")]
        public static object GalnerelPreviousCouponSum(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Amount returned as a double with no formatter.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelPreviousCouponSum"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelCouponSum

        /// <summary>
        ///     Размер предстоящей выплаты купона на дату запроса
        /// </summary>
        [ExcelFunction(HelpTopic = "191")]
        public static object GalnerelCouponSum(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Amount under the field GalnerelCouponSum, shaped like GalnerelPreviousCouponSum.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelCouponSum"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelPreviousCouponRate

        /// <summary>
        ///     Ставка текущего купона (%)
        /// </summary>
        [ExcelFunction(HelpTopic = "192")]
        public static object GalnerelPreviousCouponRate(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Rate returned as a plain double. No percent formatter is applied here, unlike the
            // yield functions.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelPreviousCouponRate"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelCouponRate

        /// <summary>
        ///     Размер предстоящей выплаты купона (%)
        /// </summary>
        [ExcelFunction(HelpTopic = "193")]
        public static object GalnerelCouponRate(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Also left without a percent formatter, so the cell shows the number exactly as the
            // service returns it.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelCouponRate"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelCouponNumber

        /// <summary>
        ///     Порядковый номер текущего купона. Первый купон - 1. Если купона нет, то возвращается 0
        /// </summary>
        [ExcelFunction(HelpTopic = "194")]
        public static object GalnerelCouponNumber(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // The service field is GalnerelCouponNum, not the function's own name. The value is
            // converted to int.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelCouponNum"), ConvertResultToInt, null));
        }

        #endregion

        #region GalnerelPreviousAmortizationDate

        /// <summary>
        ///     Дата предыдущей амортизации
        /// </summary>
        [ExcelFunction(HelpTopic = "195")]
        public static object GalnerelPreviousAmortizationDate(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Date-type property under GalnerelPreviousAmortizationDate, converted and formatted
            // as a date.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelPreviousAmortizationDate"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        #endregion

        #region GalnerelPreviousAmortizationSum

        /// <summary>
        ///     Сумма выплаченных сумм амортизации
        /// </summary>
        [ExcelFunction(HelpTopic = "196")]
        public static object GalnerelPreviousAmortizationSum(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Amount under GalnerelPreviousAmortizationSum, as a double with no formatter.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelPreviousAmortizationSum"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelAmortizationSum

        /// <summary>
        ///     Сумма предстоящей амортизации
        /// </summary>
        [ExcelFunction(HelpTopic = "197")]
        public static object GalnerelAmortizationSum(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // The service field is GalnerelNextAmortizationSum, which differs from the function
            // name by the word Next, and is sent as written.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelNextAmortizationSum"), ConvertResultToDouble, null));
        }

        #endregion

        #region GalnerelAmortizationDate

        /// <summary>
        ///     Дата предстоящей амортизации
        /// </summary>
        [ExcelFunction(HelpTopic = "198")]
        public static object GalnerelAmortizationDate(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // The service field is GalnerelNextAmortizationDate, not the function name. The value
            // is converted and formatted as a date.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelNextAmortizationDate"), ConvertResultToDateTime, FormatCellAsDateTime));
        }

        #endregion

        #region GalnerelRecordDate

        /// <summary>
        ///     Дата закрытия реестра (для купонов и погашений)
        /// </summary>
        [ExcelFunction(HelpTopic = "205")]
        public static object GalnerelRecordDate(
            [ExcelArgument("BondID")]
            string bondId,
            [ExcelArgument("Date", Description = "optional")]
            string date)
        {
            // Date-type property under the field GalnerelRecordDate. Like the other property
            // functions, its id changes with the resolved date, so a blank date maps to a new id
            // each day.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            PackagedGetBondcalcUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date,
                                "GalnerelRecordDate"), ConvertResultToDateTime, FormatCellAsDateTime));
        }
        #endregion
        #endregion

        #region Прочее

        #region GalnerelTradingFloorName

        /// <summary>
        ///     Наименование площадки
        /// </summary>
        [ExcelFunction(HelpTopic = "206")]
        public static object GalnerelTradingFloorName(
            [ExcelArgument("TradingFloorId")]
            int tradingFloorId)
        {
            // The floor id goes in twice, as an int for the request and as its decimal text as
            // udfField, so floor 5 would be passed as 5 and "5". Both converter and formatter are
            // null, so no conversion or cell formatting is applied.
            return
                SendResultToExcel(
                    RunRest(
                        () =>
                            RestGetDictionaryTradingGrounds(MethodBase.GetCurrentMethod().Name, tradingFloorId,
                                tradingFloorId.ToString()),
                        null, null));
        }

        #endregion

        #endregion

        #region Вспомогательные функции

        #region PackagedGetBondcalcBondTurnoverMetrics

        /// <summary>
        /// Fetches a rolling-window metric, with the window chosen by udfField, for one bond, floor
        /// and reference date. It follows the same validation and id pattern as
        /// PackagedGetBondcalcUdfBondTsq, but uses the bond_turnover_metrics path.
        /// </summary>
        private static RestFuncResult PackagedGetBondcalcBondTurnoverMetrics(string callerName, string bondId,
            string date, int tradingFloorId, string udfField)
        {
            DateTime _date;
            // The bond id and the date are both required, and the trimmed date must parse.
            // Otherwise the shared Error result is returned and no request is made. This differs
            // from the property helper, which fills in today.
            if (string.IsNullOrWhiteSpace(bondId) || string.IsNullOrWhiteSpace(date) ||
                !Utils.TryParseAsDateTime(date.Trim(), out _date))
            {
                return RestFuncResult.Error;
            }

            string _dateString;
            // Rewrites whatever date syntax the user typed into a four-digit year, two-digit month
            // and two-digit day joined by hyphens. The service and the id therefore see one
            // spelling per calendar day.
            Utils.TryDateFormat(_date, "yyyy-MM-dd", out _dateString);

            // если id торговой площадки не задан, то значение по умолчанию
            if (tradingFloorId < ((int) ETradingGround.Galnerel_MICEX_B))
                tradingFloorId = ((int) ETradingGround.Galnerel_OTC_DP);

            // если указана площадка Выкуп, то возвращаем NO DATA, т.к. объема по площадке 593 нет
            if (tradingFloorId == ((int) ETradingGround.Galnerel_Redemption))
            {
                // Returned before the parameters or id are built, so no request is made for this
                // floor.
                return new RestFuncResult(ERestFuncStatus.NoData);
            }

            // Trimmed once and reused in both the parameters and the id, so " BOND1 " and "BOND1"
            // produce the same request.
            string _bondId = bondId.Trim();

            // Order is bond, normalised floor, formatted date. The id below repeats the same
            // values in the same order after the path.
            object[] parameters = {_bondId, tradingFloorId, _dateString};

            // udfField is appended unchanged. An empty field would leave the path ending in a
            // slash, which is why the callers always set it before reaching this helper.
            string requestPath = "bondcalc/bond_turnover_metrics/" + udfField;

            // The id joins the path, trimmed bond id, normalised floor and formatted date with
            // ';'. Two calls that differ only in how the date was typed, or by an unspecified
            // floor versus Galnerel_OTC_DP, therefore get the same id.
            string id = string.Format("{0};{1};{2};{3}", requestPath, _bondId, tradingFloorId, _dateString);

            // Passes null in the slot where the realtime helper passes a five-minute TimeSpan, and
            // false as the last argument, the same as the other dated helpers.
            return CallRestPackageFunction(callerName, requestPath, parameters, id, null, false);
        }

        #endregion

        #region PackagedGetBondcalcUdfBondTsq

        /// <summary>
        ///     План - получение данных по котировкам торговой системы
        /// </summary>
        private static RestFuncResult PackagedGetBondcalcUdfBondTsq(string callerName, string bondId, string date,
            int tradingFloorId, string udfField)
        {
            DateTime _date;
            // Same checks as the turnover helper: a blank bond id, a blank date or an unparseable
            // date returns Error before anything else runs.
            if (string.IsNullOrWhiteSpace(bondId) || string.IsNullOrWhiteSpace(date) ||
                !Utils.TryParseAsDateTime(date.Trim(), out _date))
            {
                return RestFuncResult.Error;
            }

            string _dateString;
            // Same normalisation to the hyphenated year-month-day form, so the date part of the id
            // does not depend on how the cell was typed.
            Utils.TryDateFormat(_date, "yyyy-MM-dd", out _dateString);

            // Any floor below Galnerel_MICEX_B counts as unspecified and becomes Galnerel_OTC_DP.
            // This includes the 0 that Excel supplies for an omitted argument when no default
            // applies. It is done before the id is built, so all such calls share one id.
            if (tradingFloorId < ((int) ETradingGround.Galnerel_MICEX_B))
                tradingFloorId = ((int) ETradingGround.Galnerel_OTC_DP);

            // Checked after the remapping, so it compares the floor that would actually be sent.
            if (tradingFloorId == ((int) ETradingGround.Galnerel_Redemption))
            {
                return new RestFuncResult(ERestFuncStatus.NoData);
            }

            string _bondId = bondId.Trim();

            object[] parameters = {_bondId, tradingFloorId, _dateString};

            // udfField is either a function-style name such as GalnerelAskPrice or a snake-case
            // field such as z_spread, and it is appended as given.
            string requestPath = "bondcalc/udf_bond_tsq/" + udfField;

            // Example: field GalnerelAskPrice and bond " BOND1 " give an id that starts with
            // "bondcalc/udf_bond_tsq/GalnerelAskPrice;BOND1;" and then the floor number and the
            // formatted date.
            string id = string.Format("{0};{1};{2};{3}", requestPath, _bondId, tradingFloorId, _dateString);

            // Same trailing arguments as the turnover helper: null and false.
            return CallRestPackageFunction(callerName, requestPath, parameters, id, null, false);
        }

        #endregion

        #region PackagedGetBondcalcUdfBondTsqRt

        /// <summary>
        ///     РТС-ЛИСТ - получение данных по котировкам торговой системы - реальное время
        /// </summary>
        private static RestFuncResult PackagedGetBondcalcUdfBondTsqRt(string callerName, string bondId, int tradingFloorId,
            string udfField)
        {
            // Only the bond id is checked, since this path takes no date.
            if (string.IsNullOrWhiteSpace(bondId))
            {
                return RestFuncResult.Error;
            }

            // Unlike the dated helpers, a floor below Galnerel_MICEX_B is not replaced by a
            // default here. It goes to the service as given.
            if (tradingFloorId == ((int) ETradingGround.Galnerel_Redemption))
            {
                // A Redemption floor ends here with NoData, as in the dated helpers.
                return new RestFuncResult(ERestFuncStatus.NoData);
            }

            string _bondId = bondId.Trim();

            // Two parameters only, bond and floor. No time or date is sent.
            object[] parameters = {_bondId, tradingFloorId};

            string requestPath = "bondcalc/udf_bond_tsq_rt/" + udfField;

            // The id has three parts. Repeated calls for one bond and floor reuse it no matter
            // when they are made.
            string id = string.Format("{0};{1};{2}", requestPath, _bondId, tradingFloorId);

            // The only helper that passes a TimeSpan, here five minutes. The dated helpers pass
            // null in this slot.
            return CallRestPackageFunction(callerName, requestPath, parameters, id, new TimeSpan(0, 5, 0), false);
        }

        #endregion

        #region PackagedGetBondcalcUdfBondPropsOnDate

        /// <summary>
        ///     Получение параметров облигации на дату
        /// </summary>
        private static RestFuncResult PackagedGetBondcalcUdfBondPropsOnDate(string callerName, string bondId,
            string date, string udfField)
        {
            // A blank bond id returns Error. The date is checked separately below because it is
            // optional here.
            if (string.IsNullOrWhiteSpace(bondId))
            {
                return RestFuncResult.Error;
            }

            // Starts as the current local time. It is replaced only when a non-blank date parses.
            // A blank date keeps this value, and a non-blank unparseable date returns Error.
            DateTime _date = DateTime.Now;
            if (!string.IsNullOrWhiteSpace(date) && !Utils.TryParseAsDateTime(date.Trim(), out _date))
            {
                return RestFuncResult.Error;
            }

            string _dateString;
            // Only the date part survives formatting, so a blank date asked for at any time of day
            // maps to today's date string.
            Utils.TryDateFormat(_date, "yyyy-MM-dd", out _dateString);

            string _bondId = bondId.Trim();

            // Bond and date only. Bond properties are not tied to a trading floor, so no floor is
            // sent.
            object[] parameters = {_bondId, _dateString};

            string requestPath = "bondcalc/udf_bond_props_on_date/" + udfField;

            // Built by concatenation rather than string.Format, but with the same semicolon-joined
            // shape: path, trimmed bond, date.
            string id = requestPath + ";" + _bondId + ";" + _dateString;

            // Same trailing null and false as the other dated helpers.
            return CallRestPackageFunction(callerName, requestPath, parameters, id, null, false);
        }
        #endregion

        /// <summary>
        ///     Наименование площадки
        /// </summary>
        private static RestFuncResult RestGetDictionaryTradingGrounds(string callerName, int tradingFloorId,
            string udfField)
        {
            // Floors below Galnerel_MICEX_B give an error here, not the default floor, so an
            // unspecified id has no name.
            if (tradingFloorId < ((int) ETradingGround.Galnerel_MICEX_B))
                return RestFuncResult.Error;

            // The int floor id is the only parameter. The lookup key travels separately as
            // udfField.
            object[] parameters = {tradingFloorId};

            // Dictionary endpoint, which is separate from the bondcalc paths used by the other
            // helpers.
            const string requestPath = "dictionary/trading_grounds";

            // Uses CallRestFunction, not CallRestPackageFunction, with the TradingGrounds cache
            // region. The delegate loads the whole list of floors, not only the requested one, and
            // udfField carries the id text to look up.
            return CallRestFunction(callerName, parameters, requestPath, ECacheRegion.TradingGrounds, udfField,
                delegate()
                {
                    // Takes the dictionary client from the shared Utils instance and applies
                    // CONNECTION_TIMEOUT before the request.
                    var rest = Libs.Com.Utils.GetInstance().GetRestDictionaryInstance();
                    rest.ConnectionTimeout = CONNECTION_TIMEOUT;

                    // A single request returns every trading ground.
                    Response response = rest.GetTradingGrounds();

                    var result = new Dictionary<string, string>();

                    // Each item is read as a string dictionary. A missing "id" or "name" key
                    // throws KeyNotFoundException.
                    foreach (Dictionary<string, string> item in response.Response.Items)
                    {
                        // Maps the id text to the name. Dictionary.Add throws ArgumentException if
                        // the response repeats an id.
                        result.Add(item["id"], item["name"]);
                    }

                    // The full map is returned to CallRestFunction for the TradingGrounds region.
                    return result;
                });
        }
        #endregion
    }
}
