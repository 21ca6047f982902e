/*
 * Exposes Excel worksheet functions, registered through Excel-DNA attributes, that return bond
 * quote values, real-time quotes, date-dependent bond properties and trading venue names from a
 * REST service. Each public function passes its own method name, the bond id, an optional date and
 * venue id, a service field name, a converter and sometimes a cell formatter to one of four
 * private helpers. Each helper first returns the function-wizard or authorization message when
 * there is one. It then validates its input, builds a parameter array and a cache key, and hands
 * them to CallRestPackageFunction or CallRestFunction. Finally it invokes the formatter on the
 * result and returns it. Many price and count functions pass that result through ShowNoDataIfZero,
 * and the real-time yield functions multiply a numeric string result by 100.
 */
#region Using Directives

using GalnerelAddIn.Libs;
using GalnerelAddIn.REST.Includes;
using ObneRen.Libs.Com;
using ObneRen.Libs.Validators;
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Reflection;

#endregion

namespace ObneRen.Groups {
  /// <summary>
  /// The unqualified members used below are inherited from Includes.Main, because this class
  /// declares none of them. These include DEFAULT_TRADING_FLOOR_ID, ConnectionTimeout,
  /// CallRestFunction, CallRestPackageFunction, ShowNoDataIfZero and the ConvertResultTo and
  /// FormatCellAs members.
  /// </summary>
  public class FunctionsGroupTradingSystemQuotes : Includes.Main {
    #region ... UDF list ...

    /* bondcalc/udf_bond_tsq/GalnerelAskPrice */
    [ExcelFunction(HelpTopic = "6")]
    public static object GalnerelAskPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // MethodBase.GetCurrentMethod().Name yields "GalnerelAskPrice", which is passed only as the
      // caller name. The literal string names the service field to fetch, so renaming the method
      // does not change what is requested. The double from ConvertResultToDouble then goes through
      // ShowNoDataIfZero.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelAskPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelAskYTP */
    [ExcelFunction(HelpTopic = "7")]
    public static object GalnerelAskYTP(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Yields are converted to double, and FormatCellAsPercent is handed to the helper, which
      // invokes it with the result. Unlike the price functions, nothing wraps the result in
      // ShowNoDataIfZero, so whatever the helper returns goes straight to the cell.
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelAskYTP", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelAskYTM */
    [ExcelFunction(HelpTopic = "8")]
    public static object GalnerelAskYTM(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // The request has the same shape as GalnerelAskYTP and only the field literal differs. That
      // literal gives it a separate cache entry, because RestUdfBondTsq puts the field into the
      // key.
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelAskYTM", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelBidPrice */
    [ExcelFunction(HelpTopic = "9")]
    public static object GalnerelBidPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // This is the bid counterpart of GalnerelAskPrice. The C# default for tradingFloorId applies
      // only to calls from .NET, and RestUdfBondTsq separately maps any value below 1 to
      // DEFAULT_TRADING_FLOOR_ID.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelBidPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelBidYTP */
    [ExcelFunction(HelpTopic = "10")]
    public static object GalnerelBidYTP(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // The percent formatter receives the converted value unscaled. No multiplication by 100
      // happens here, unlike in the real-time yield functions further down.
      return RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelBidYTP", ConvertResultToDouble, FormatCellAsPercent);
    }

    /* bondcalc/udf_bond_tsq/GalnerelBidYTM */
    [ExcelFunction(HelpTopic = "11")]
    public static object GalnerelBidYTM(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Bid YTM takes the same path as the other yield functions: a double conversion, then the
      // percent formatter inside the helper.
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelBidYTM", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelIndicativePrice */
    [ExcelFunction(HelpTopic = "12")]
    public static object GalnerelIndicativePrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // A blank or unparseable date makes RestUdfBondTsq return #VALUE! before any request is
      // made.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelIndicativePrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelAvgPrice */
    [ExcelFunction(HelpTopic = "59")]
    public static object GalnerelAvgPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Average price is converted to double and then passed through ShowNoDataIfZero. No
      // formatter is given, so the helper's format step does nothing.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelAvgPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelIndicativePriceYTP */
    [ExcelFunction(HelpTopic = "13")]
    public static object GalnerelIndicativeYTP(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // The method is named GalnerelIndicativeYTP but requests the field
      // GalnerelIndicativePriceYTP. The literal, not the method name, decides what is fetched and
      // which cache key is used.
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelIndicativePriceYTP", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelIndicativePriceYTM */
    [ExcelFunction(HelpTopic = "14")]
    public static object GalnerelIndicativeYTM(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // GalnerelIndicativeYTM likewise requests the field GalnerelIndicativePriceYTM under a
      // different method name.
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelIndicativePriceYTM", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelDurationToCallPut */
    [ExcelFunction(HelpTopic = "15")]
    public static object GalnerelDurationToPutCall(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // The method name ends in PutCall while the requested field ends in CallPut. There is no
      // formatter and no ShowNoDataIfZero, so the converted value is returned as the helper gives
      // it.
      return RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelDurationToCallPut", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_tsq/GalnerelDuration */
    [ExcelFunction(HelpTopic = "16")]
    public static object GalnerelDuration(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Duration uses the same venue handling as the quotes: a venue below 1 becomes
      // DEFAULT_TRADING_FLOOR_ID, and the Galnerel_Redemption venue yields the no-data message
      // without a request.
      return RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelDuration", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_tsq/GalnerelLastPrice */
    [ExcelFunction(HelpTopic = "21")]
    public static object GalnerelLastPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Last price is converted to double and passed through ShowNoDataIfZero, like the other
      // prices.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelLastPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelLastYTP */
    [ExcelFunction(HelpTopic = "22")]
    public static object GalnerelLastYTP(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Last-trade yields get the percent formatter and no ShowNoDataIfZero.
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelLastYTP", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelLastYTM */
    [ExcelFunction(HelpTopic = "23")]
    public static object GalnerelLastYTM(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelLastYTM", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelClosePrice */
    [ExcelFunction(HelpTopic = "24")]
    public static object GalnerelClosePrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Close price follows the same price path; its cache key differs from the last price only by
      // the field segment.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelClosePrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelCloseYTP */
    [ExcelFunction(HelpTopic = "25")]
    public static object GalnerelCloseYTP(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelCloseYTP", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelCloseYTM */
    [ExcelFunction(HelpTopic = "26")]
    public static object GalnerelCloseYTM(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      var result = RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelCloseYTM", ConvertResultToDouble, FormatCellAsPercent);
      return result;
    }

    /* bondcalc/udf_bond_tsq/GalnerelTradingVolume */
    [ExcelFunction(HelpTopic = "27")]
    public static object GalnerelTradingVolume(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Trading volume is converted to double rather than int, and has no formatter.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelTradingVolume", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelDealsNumber */
    [ExcelFunction(HelpTopic = "28")]
    public static object GalnerelDealsNumber(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Among the udf_bond_tsq functions, only the deal count uses ConvertResultToInt and
      // FormatCellAsIntNumeric. The formatter runs inside the helper before ShowNoDataIfZero sees
      // the result.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelDealsNumber", ConvertResultToInt, FormatCellAsIntNumeric));
    }

    /* bondcalc/udf_bond_tsq/GalnerelAdmittedPrice */
    [ExcelFunction(HelpTopic = "28")]
    public static object GalnerelAdmittedPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // TradingFloorId has no C# default here, and values below 1 return #VALUE! before the helper
      // runs. This function therefore never falls back to DEFAULT_TRADING_FLOOR_ID. An argument
      // left empty on the sheet arrives as 0 and fails this check.
      if (tradingFloorId < 1) return ExcelError.ExcelErrorValue;
      // Execution reaches here only with a venue of 1 or more, which the helper passes on
      // unchanged unless it is Galnerel_Redemption.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelAdmittedPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelIndicativeCY */
    [ExcelFunction(HelpTopic = "29")]
    public static object GalnerelIndicativeCY(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Indicative CY is formatted as percent but, unlike the indicative price, is not passed
      // through ShowNoDataIfZero.
      return RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelIndicativeCY", ConvertResultToDouble, FormatCellAsPercent);
    }

    /* bondcalc/udf_bond_tsq/GalnerelMarketPrice */
    [ExcelFunction(HelpTopic = "71")]
    public static object GalnerelMarketPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // This is the same explicit venue check as in GalnerelAdmittedPrice, so market price also
      // demands a venue id of at least 1.
      if (tradingFloorId < 1) return ExcelError.ExcelErrorValue;
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelMarketPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelMinPrice */
    [ExcelFunction(HelpTopic = "81")]
    public static object GalnerelMinPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      // Min, max and open prices below differ only in the requested field and follow the usual
      // price path.
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelMinPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelMaxPrice */
    [ExcelFunction(HelpTopic = "82")]
    public static object GalnerelMaxPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelMaxPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq/GalnerelOpenPrice */
    [ExcelFunction(HelpTopic = "83")]
    public static object GalnerelOpenPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date")]
      string date,
      [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
      return ShowNoDataIfZero(RestUdfBondTsq(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "GalnerelOpenPrice", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq_rt/selling_quote */
    [ExcelFunction(HelpTopic = "87")]
    public static object GalnerelOnlineAskPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // Real-time functions take no date and have no venue default. tradingFloorId is sent as
      // given, including 0 or negative values, because neither this function nor RestUdfBondTsqRt
      // checks its lower bound.
      return ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "selling_quote", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq_rt/ytm_offer */
    [ExcelFunction(HelpTopic = "130")]
    public static object GalnerelOnlineAskYTM(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // ShowNoDataIfZero runs on the result after the helper has already invoked
      // FormatCellAsPercent. The scaling below applies only when that value is a string.
      var result = ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "ytm_offer", ConvertResultToDouble, FormatCellAsPercent));
      if (result != null)
        if (result is string str) {
          // A string that parses as a double under the current culture is multiplied by 100, so
          // "0.0725" becomes 7.25. A non-numeric string, or a value that is not a string at all,
          // is returned unchanged.
          if (double.TryParse(str, out var d)) return d * 100;
        }

      // Execution reaches here for null, for non-string results and for strings that do not parse.
      return result;
    }

    /* bondcalc/udf_bond_tsq_rt/yto_offer */
    [ExcelFunction(HelpTopic = "131")]
    public static object GalnerelOnlineAskYTP(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      var result = ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "yto_offer", ConvertResultToDouble, FormatCellAsPercent));
      // The chained ifs behave as in GalnerelOnlineAskYTM: "0.05" becomes 5, and everything else
      // falls through to the return below.
      if (result != null) if (result is string str) if (double.TryParse(str, out var d)) return d * 100;
      return result;
    }

    /* bondcalc/udf_bond_tsq_rt/buying_quote */
    [ExcelFunction(HelpTopic = "88")]
    public static object GalnerelOnlineBidPrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // Real-time price fields get no formatter and no scaling by 100.
      return ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "buying_quote", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq_rt/ytm_bid */
    [ExcelFunction(HelpTopic = "132")]
    public static object GalnerelOnlineBidYTM(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // The bid YTM field gets the same percent formatting and scaling of numeric strings as the
      // ask yields.
      var result = ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "ytm_bid", ConvertResultToDouble, FormatCellAsPercent));
      if (result != null)
        if (result is string str)
          if (double.TryParse(str, out var d))
            return d * 100;

      return result;
    }

    /* bondcalc/udf_bond_tsq_rt/yto_bid */
    [ExcelFunction(HelpTopic = "133")]
    public static object GalnerelOnlineBidYTP(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // The yto_bid field is handled the same way, so "0.061" comes back as 6.1.
      var result = ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "yto_bid", ConvertResultToDouble, FormatCellAsPercent));
      if (result != null)
        if (result is string str)
          if (double.TryParse(str, out var d))
            return d * 100;

      return result;
    }

    /* bondcalc/udf_bond_tsq_rt/indicative_price */
    [ExcelFunction(HelpTopic = "89")]
    public static object GalnerelOnlineIndicativePrice(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // The indicative price is read from the real-time row for this bond and venue without
      // scaling.
      return ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "indicative_price", ConvertResultToDouble));
    }

    /* bondcalc/udf_bond_tsq_rt/indicative_yield */
    [ExcelFunction(HelpTopic = "134")]
    public static object GalnerelOnlineIndicativeYield(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // The indicative yield is the one real-time indicative value that is scaled by 100 when it
      // arrives as a numeric string.
      var result = ShowNoDataIfZero(RestUdfBondTsqRt(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, "indicative_yield", ConvertResultToDouble, FormatCellAsPercent));
      if (result != null)
        if (result is string str)
          if (double.TryParse(str, out var d))
            return d * 100;

      return result;
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelPreviousCouponDate */
    [ExcelFunction(HelpTopic = "33")]
    public static object GalnerelPreviousCouponDate(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // The date is optional here. RestUdfBondPropsOnDate substitutes the current date when the
      // argument is blank or unparseable, so the same arguments can give different results on
      // different days. The value is converted with ConvertResultToDateTime and formatted with
      // FormatCellAsDateTime.
      return
        RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelPreviousCouponDate", ConvertResultToDateTime, FormatCellAsDateTime);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelCouponDate */
    [ExcelFunction(HelpTopic = "34")]
    public static object GalnerelCouponDate(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // The coupon date follows the same date conversion and formatting as the previous coupon
      // date and differs only in the requested field.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelCouponDate", ConvertResultToDateTime, FormatCellAsDateTime);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelPreviousCouponSum */
    [ExcelFunction(HelpTopic = "35")]
    public static object GalnerelPreviousCouponSum(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // Coupon sums are converted to double with no formatter and no ShowNoDataIfZero, so the
      // converter output is returned directly.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelPreviousCouponSum", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelCouponSum */
    [ExcelFunction(HelpTopic = "36")]
    public static object GalnerelCouponSum(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelCouponSum", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelPreviousCouponRate */
    [ExcelFunction(HelpTopic = "37")]
    public static object GalnerelPreviousCouponRate(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // Coupon rates are converted to double and are not given the percent formatter that the
      // quote yields receive.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelPreviousCouponRate", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelCouponRate */
    [ExcelFunction(HelpTopic = "38")]
    public static object GalnerelCouponRate(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelCouponRate", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelCouponNum */
    [ExcelFunction(HelpTopic = "123")]
    public static object GalnerelCouponNumber(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // The method GalnerelCouponNumber requests the field GalnerelCouponNum and converts it to
      // int without a formatter.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelCouponNum", ConvertResultToInt);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelPreviousAmortizationDate */
    [ExcelFunction(HelpTopic = "53")]
    public static object GalnerelPreviousAmortizationDate(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // Amortization dates use the same date converter and formatter as the coupon dates.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelPreviousAmortizationDate", ConvertResultToDateTime, FormatCellAsDateTime);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelPreviousAmortizationSum */
    [ExcelFunction(HelpTopic = "54")]
    public static object GalnerelPreviousAmortizationSum(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelPreviousAmortizationSum", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelNextAmortizationSum */
    [ExcelFunction(HelpTopic = "55")]
    public static object GalnerelAmortizationSum(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // The method GalnerelAmortizationSum requests the field GalnerelNextAmortizationSum, so the
      // method name and the service field differ.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelNextAmortizationSum", ConvertResultToDouble);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelNextAmortizationDate */
    [ExcelFunction(HelpTopic = "56")]
    public static object GalnerelAmortizationDate(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // The method GalnerelAmortizationDate likewise requests the field
      // GalnerelNextAmortizationDate.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelNextAmortizationDate", ConvertResultToDateTime, FormatCellAsDateTime);
    }

    /* bondcalc/udf_bond_props_on_date/GalnerelRecordDate */
    [ExcelFunction(HelpTopic = "115")]
    public static object GalnerelRecordDate(
      [ExcelArgument(Name = "BondID")] string bondId,
      [ExcelArgument(Name = "Date", Description = "optional")]
      string date) {
      // The record date is fetched and formatted as a date in the same way.
      return RestUdfBondPropsOnDate(MethodBase.GetCurrentMethod().Name, bondId, date, "GalnerelRecordDate", ConvertResultToDateTime, FormatCellAsDateTime);
    }

    /* /dictionary/trading_grounds */
    [ExcelFunction(HelpTopic = "60")]
    public static object GalnerelTradingFloorName(
      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
      // The venue id is turned into the udfField string, so 4 becomes "4". That is the same form
      // as the dictionary keys built in RestTradingGrounds. No converter or formatter is passed,
      // so both stay null.
      return RestTradingGrounds(MethodBase.GetCurrentMethod().Name, tradingFloorId, tradingFloorId.ToString());
    }

    #endregion

    #region ... Functions ...

    /// <summary>
    /// Вызывает функцию REST-сервиса udf_bond_tsq, обрабатывает ответ или возвращает сообщение об ошибке
    /// </summary>
    /// <param name="callerName">Имя функции, вызвавшей данный метод</param>
    /// <param name="bondId">Идентификатор облигации</param>
    /// <param name="date">Дата запроса</param>
    /// <param name="tradingFloorId">Идентификатор площадки</param>
    /// <param name="udfField">UDF-функция</param>
    /// <param name="funcConvert">Функция для конвертации результатов запроса</param>
    /// <param name="funcFormat">Функция для форматирования отдаваемых ячеек</param>
    /// <returns>executedQueryResultOrErrorMessages.data[0] или сообщение об ошибке</returns>
    private static object RestUdfBondTsq(string callerName, string bondId, string date, int tradingFloorId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null) {
      // A non-empty message from GetInFunctionWizardOrNotAuthorizedMessage is returned as the cell
      // value, which skips both validation and the request. string.Empty means the helper
      // continues.
      var inFunctionWizardOrNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
      if (inFunctionWizardOrNotAuthorized != string.Empty) return inFunctionWizardOrNotAuthorized;
      // Null, empty or whitespace-only bond ids give #VALUE!.
      if (string.IsNullOrWhiteSpace(bondId)) return ExcelError.ExcelErrorValue;
      var trimmedBondId = bondId.Trim();
      // The date is trimmed and parsed, and date.Trim() needs a non-null string. An empty parse
      // result means the date was unusable, and this helper then returns #VALUE! instead of
      // substituting today as RestUdfBondPropsOnDate does.
      var dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date.Trim());
      if (string.IsNullOrEmpty(dateInMySqlFormat)) return ExcelError.ExcelErrorValue;
      // Values below 1, including the 0 that Excel-DNA passes for an omitted int argument, fall
      // back to DEFAULT_TRADING_FLOOR_ID.
      if (tradingFloorId < 1) tradingFloorId = DEFAULT_TRADING_FLOOR_ID;
      // The Galnerel_Redemption venue is answered with the no-data message before any parameters
      // or key are built.
      if (tradingFloorId == (int) ETradingGround.Galnerel_Redemption) return GetNoDataMessage();
      // The package function receives its arguments in the order bond, venue, date.
      var parameters = new object[] {trimmedBondId, tradingFloorId, dateInMySqlFormat};
      // For field GalnerelAskPrice, bond " B1 ", venue 4 and parsed date D, the key is
      // "bondcalc/udf_bond_tsq/GalnerelAskPrice;B1;4;D". Each field, bond, venue and date
      // combination therefore has its own entry, and padded ids share one with their trimmed form.
      var key = $"bondcalc/udf_bond_tsq/{udfField};{trimmedBondId};{tradingFloorId};{dateInMySqlFormat}";
      // The path is the key's first segment, and the caller's converter is forwarded with it.
      var result = CallRestPackageFunction(callerName, $"bondcalc/udf_bond_tsq/{udfField}", parameters, key, funcConvert, false);
      // The formatter, when given, is invoked with whatever came back, including error values or
      // messages. The same object is then returned.
      funcFormat?.Invoke(result);
      return result;
    }

    /// <summary>
    /// Вызывает функцию REST-сервиса udf_bond_tsq_rt, обрабатывает ответ или возвращает сообщение об ошибке
    /// </summary>
    /// <param name="callerName">Имя функции, вызвавшей данный метод</param>
    /// <param name="bondId">Идентификатор облигации</param>
    /// <param name="tradingFloorId">Идентификатор площадки</param>
    /// <param name="udfField">UDF-функция</param>
    /// <param name="funcConvert">Функция для конвертации результатов запроса</param>
    /// <param name="funcFormat">Функция для форматирования отдаваемых ячеек</param>
    /// <returns>executedQueryResultOrErrorMessages.data[0] или сообщение об ошибке</returns>
    private static object RestUdfBondTsqRt(string callerName, string bondId, int tradingFloorId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null) {
      var inFunctionWizardOrNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
      // The same wizard or authorization message short-circuit applies before the bond id is
      // checked.
      if (inFunctionWizardOrNotAuthorized != string.Empty) return inFunctionWizardOrNotAuthorized;
      if (string.IsNullOrWhiteSpace(bondId)) return ExcelError.ExcelErrorValue;
      // Reassigning bondId to its trimmed form makes the loader closure below capture the trimmed
      // id as well.
      bondId = bondId.Trim();
      // Unlike RestUdfBondTsq, no fallback is applied for a venue below 1; only the
      // Galnerel_Redemption venue is short-circuited.
      if (tradingFloorId == (int) ETradingGround.Galnerel_Redemption) return GetNoDataMessage();
      var parameters = new object[] { bondId, tradingFloorId };
      // This key has no field name and uses the trimmed bond id. Entries are separated by the
      // BondTsqRt region, and udfField is passed separately, so one fetched row serves every
      // real-time field for that bond and venue. " X" and "X" share one entry.
      var key = $"{bondId};{tradingFloorId}";
      
      // CallRestFunction receives the cache region and the field separately from the key, together
      // with a loader delegate and the converter.
      var result = CallRestFunction(
        callerName,
        parameters,
        key,
        CacheRegions.BondTsqRt,
        udfField,
       () => {
          // The loader obtains the client through GetInstance() and sets ConnectionTimeout on it
          // before each request.
          var bondCalc = ObneRen.Libs.Com.Utils.GetInstance().GetRestBondCalcInstance();
          bondCalc.ConnectionTimeout = ConnectionTimeout;
          // The call result is cast through object to GalnerelAddIn.REST.Helpers.Response, so an
          // incompatible type throws InvalidCastException at run time.
          var executedQueryResult = (GalnerelAddIn.REST.Helpers.Response) (object) bondCalc.UdfBondTsqRt(bondId, tradingFloorId);
          // PrepareData shapes the response using the field list LIST_FIELDS_UDF_BOND_TSQ_RT, and
          // its return value is what the loader hands back to CallRestFunction.
          return PrepareData(executedQueryResult, RequestFields.LIST_FIELDS_UDF_BOND_TSQ_RT);
        },
        funcConvert
      );

      // Formatting happens here, before the public yield functions apply ShowNoDataIfZero and
      // their scaling by 100.
      funcFormat?.Invoke(result);
      return result;
    }

    /// <summary>
    /// Вызывает функцию REST-сервиса udf_bond_props_on_date, обрабатывает ответ или возвращает сообщение об ошибке
    /// </summary>
    /// <param name="callerName">Имя функции, вызвавшей данный метод</param>
    /// <param name="bondId">Идентификатор облигации</param>
    /// <param name="date">Дата запроса</param>
    /// <param name="udfField">UDF-функция</param>
    /// <param name="funcConvert">Функция для конвертации результатов запроса</param>
    /// <param name="funcFormat">Функция для форматирования отдаваемых ячеек</param>
    /// <returns>executedQueryResultOrErrorMessages.data[0] или сообщение об ошибке</returns>
    private static object RestUdfBondPropsOnDate(string callerName, string bondId, string date, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null) {
      var inFunctionWizardOrNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
      // The wizard or authorization message is returned before anything else is checked.
      if (inFunctionWizardOrNotAuthorized != string.Empty) return inFunctionWizardOrNotAuthorized;
      if (string.IsNullOrWhiteSpace(bondId)) return ExcelError.ExcelErrorValue;
      var trimmedBondId = bondId.Trim();
      var dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date.Trim());
      // When the date is blank or unparseable, DateTime.Now is formatted instead, so the request
      // and the key below depend on when the cell is calculated.
      if (string.IsNullOrEmpty(dateInMySqlFormat)) dateInMySqlFormat = GalnerelAddIn.Libs.Utils.DateTimeToMySqlFormat(DateTime.Now);
      var parameters = new object[] {trimmedBondId, dateInMySqlFormat};
      // For field GalnerelCouponDate, bond "B1" and formatted date D, the key is
      // "bondcalc/udf_bond_props_on_date/GalnerelCouponDate;B1;D". The key has no venue segment
      // because this service takes none.
      var key = $"bondcalc/udf_bond_props_on_date/{udfField};{trimmedBondId};{dateInMySqlFormat}";
      // The parameters carry only the bond and the date, in that order.
      var result = CallRestPackageFunction(callerName, $"bondcalc/udf_bond_props_on_date/{udfField}", parameters, key, funcConvert, false);
      funcFormat?.Invoke(result);
      return result;
    }

    /// <summary>
    /// Вызывает функцию REST-сервиса dictionary/trading_grounds, обрабатывает ответ или возвращает сообщение об ошибке
    /// </summary>
    /// <param name="callerName">Имя функции, вызвавшей данный метод</param>
    /// <param name="tradingFloorId">Идентификатор площадки</param>
    /// <param name="udfField">UDF-функция</param>
    /// <param name="funcConvert">Функция для конвертации результатов запроса</param>
    /// <param name="funcFormat">Функция для форматирования отдаваемых ячеек</param>
    /// <returns>executedQueryResultOrErrorMessages.data[0] или сообщение об ошибке</returns>
    private static object RestTradingGrounds(string callerName, int tradingFloorId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null) {
      var inFunctionWizardOrNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
      // The same wizard or authorization short-circuit applies here as well.
      if (inFunctionWizardOrNotAuthorized != string.Empty) return inFunctionWizardOrNotAuthorized;
      // A venue id of 0 or below gives #VALUE!, and no default is substituted here.
      if (tradingFloorId <= 0) return ExcelError.ExcelErrorValue;
      var parameters = new object[] { tradingFloorId };
      // The key is the same constant for every venue id. The id reaches CallRestFunction only
      // through parameters and udfField.
      var key = "dictionary/trading_grounds";
      var result = CallRestFunction(
         callerName,
        parameters,
        key,
        CacheRegions.TradingGrounds,
        udfField,
        () => {
          var dictionary = ObneRen.Libs.Com.Utils.GetInstance().GetRestDictionaryInstance();
          dictionary.ConnectionTimeout = ConnectionTimeout;
         
          // GetTradingGrounds is called without the requested id, so the loader fetches the whole
          // list of venues.
          var executedQueryResultOrErrorMessages = dictionary.GetTradingGrounds();
          var grounds = new Dictionary<string, string>();
          // Each item's "id" and "name" entries become the key and value. Dictionary.Add throws
          // ArgumentException if two items share an id.
          foreach (var item in executedQueryResultOrErrorMessages.response.items) grounds.Add(item["id"], item["name"]);
          // The loader returns the whole dictionary rather than the single requested name.
          return grounds;
        },
        funcConvert
        );
      // The only caller in this class passes no formatter, so for that call this invocation does
      // nothing.
      funcFormat?.Invoke(result);
      return result;
    }

    #endregion
  }
}
