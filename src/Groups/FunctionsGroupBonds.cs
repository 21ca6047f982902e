/*
 * Exposes bond reference data and quote figures as Excel worksheet functions through Excel-DNA.
 * Each public function builds its request with one of the private Packaged helpers. A helper
 * checks and trims the arguments, builds a uri from a service path plus a field name and a
 * semicolon-joined id, then calls the inherited CallRestPackageFunction. RunRest wraps that call
 * and takes an optional converter and an optional cell formatter. The result then goes to
 * SendResultToExcel, or to SendYesOrNoToExcel for flags that become localized yes/no text.
 * GalnerelLiquidity and GalnerelMargin change the value between RunRest and the output step, and
 * GalnerelGSpread picks between two results.
 */
using System;
using System.Reflection;
using ExcelDna.Integration;
using GalnerelAddIn.Libs;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Validators;


namespace ObneRen.Groups {
    /// <summary>
    /// Excel worksheet functions, each returning one bond property. Every function asks the service
    /// for a single named field and turns the answer into a cell value. The field name in the uri
    /// must match the service's spelling, which is not always the function name, e.g.
    /// GalnerelNominal reads GalnerelNominalNew.
    /// </summary>
    public class FunctionsGroupBonds : Includes.Main {

        #region Параметры выпуска облигаций

        /// <summary>
        /// Date fields follow one pattern: RunRest gets ConvertResultToDateTime as the converter
        /// and FormatCellAsDateTime as the cell formatter. The second argument to SendResultToExcel
        /// is true in every function here, except where SendYesOrNoToExcel forwards its own
        /// zeroIsCorrect flag.
        /// </summary>
        [ExcelFunction(HelpTopic = "1")]
        public static object GalnerelMaturityDate([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMaturityDate"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "2")]
        public static object GalnerelCallDate([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCallDate"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "3")]
        public static object GalnerelPutDate([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPutDate"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "4")]
        public static object GalnerelCurrentCouponRate([ExcelArgument(Name = "BondID")] string bondId) {
            // The field name keeps the service's spelling "Cupon", not the function's "Coupon".
            // Correcting it would request a different field.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCurrentCuponRate"), ConvertResultToDouble), true);
        }
        [ExcelFunction(HelpTopic = "5")]
        public static object GalnerelNominal([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelNominalNew"), ConvertResultToDouble), true);
        }
        [ExcelFunction(HelpTopic = "6")]
        public static object GalnerelAmount([ExcelArgument(Name = "BondID")] string bondId) {
            // The value is converted to double but formatted with FormatCellAsIntNumeric, so the
            // cell format and the stored type come from separate steps.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPlacedVolumeNew"), ConvertResultToDouble, FormatCellAsIntNumeric), true);
        }
        [ExcelFunction(HelpTopic = "7")]
        public static object GalnerelOutstandingFaceValueAmount([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelOutstandingFaceValueAmount"), ConvertResultToDouble), true);
        }
        [ExcelFunction(HelpTopic = "8")]
        public static object GalnerelCurrency([ExcelArgument(Name = "BondID")] string bondId) {
            // No converter is given, so the service value goes to SendResultToExcel without
            // conversion. The same holds for the other text fields such as the bond name, ratings
            // and CFI code.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCurrency")), true);
        }
        [ExcelFunction(HelpTopic = "9")]
        public static object GalnerelPaymentsNumber([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPaymentsNumber"), ConvertResultToDouble), true);
        }
        [ExcelFunction(HelpTopic = "10")]
        public static object GalnerelBondName([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelBondName")), true);
        }
        [ExcelFunction(HelpTopic = "11")]
        public static object GalnerelPlacementDate([ExcelArgument(Name = "BondID")] string bondId) {
            // Reads GalnerelDateOfPlacing, so the field name differs from the function name.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelDateOfPlacing"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "12")]
        public static object GalnerelIssueRatingsACRA([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIssueRatingsACRA")), true);
        }
        [ExcelFunction(HelpTopic = "13")]
        public static object GalnerelIssueRatingsExpertRA([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIssueRatingsExpertRA")), true);
        }
        [ExcelFunction(HelpTopic = "14")]
        public static object GalnerelMinimumSettlementAmount([ExcelArgument(Name = "BondID")] string bondId) {
            // Reads GalnerelMinimumTradeableUnit, not a field named after the function.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMinimumTradeableUnit"), ConvertResultToDouble), true);
        }
        [ExcelFunction(HelpTopic = "15")]
        public static object GalnerelIntegralMultiple([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIntegralMultiple")), true);
        }
        [ExcelFunction(HelpTopic = "16")]
        public static object GalnerelLiquidity([ExcelArgument(Name = "BondID")] string bondId) {
            // The result is kept in a variable rather than sent straight on, so that its value can
            // be rescaled first.
            RestFuncResult result = RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelLiqIndex"), ConvertResultToDouble);
            // Only a successful, non-null double is rescaled. Error, no-data and non-double
            // results pass through unchanged.
            if (result.Status == ERestFuncStatus.Success && result.Value != null) {
                if (result.Value is double) {
                    double liquidityValue = (double)result.Value;
                    // Scales by ten and rounds with Math.Round, which uses banker's rounding by
                    // default. For example, 0.73 gives 7.3, which rounds to 7, and 0.25 gives 2.5,
                    // which rounds to 2.
                    result.Value = Math.Round(liquidityValue * 10);
                }
            }
            return SendResultToExcel(result, true);
        }
        [ExcelFunction(HelpTopic = "17")]
        public static object GalnerelIndexedFaceValue([ExcelArgument(Name = "BondID")] string bondId) {
            // This is the only call that passes resultCanBeNull as true. A missing indexation type
            // reaches SendYesOrNoToExcel with whatever status CallRestPackageFunction then
            // reports.
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIndexationType", true)), 1);
        }
        [ExcelFunction(HelpTopic = "18")]
        public static object GalnerelGreenBonds([ExcelArgument(Name = "BondID")] string bondId) {
            // Flag functions compare the service value with 1 through SendYesOrNoToExcel: 1 gives
            // the localized "result_yes", and any other integer gives "result_no".
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelGreenBonds")), 1);
        }
        [ExcelFunction(HelpTopic = "19")]
        public static object GalnerelSukukBonds([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelSukukBond")), 1);
        }
        [ExcelFunction(HelpTopic = "20")]
        public static object GalnerelDayCountFraction([ExcelArgument(Name = "BondID")] string bondId) {
            // The day-count function returns the basis title as text, taken from
            // GalnerelEmissionCuponBasisTitle, not a numeric fraction.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelEmissionCuponBasisTitle")), true);
        }
        [ExcelFunction(HelpTopic = "21")]
        public static object GalnerelCbrfLombard([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCbrfLombard")), 1);
        }
        [ExcelFunction(HelpTopic = "22")]
        public static object GalnerelCouponPeriod([ExcelArgument(Name = "BondID")] string bondId) {
            // The null converter leaves the value as returned, while FormatCellAsIntNumeric still
            // sets the cell format.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCuponPeriod"), null, FormatCellAsIntNumeric), true);
        }
        [ExcelFunction(HelpTopic = "23")]
        public static object GalnerelForeignBonds([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelForeignBond")), 1);
        }
        [ExcelFunction(HelpTopic = "24")]
        public static object GalnerelSecuritization([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelSecuritisation")), 1);
        }
        [ExcelFunction(HelpTopic = "25")]
        public static object GalnerelAmortizedBonds([ExcelArgument(Name = "BondID")] string bondId) {
            // Amortization is derived from GalnerelBondType, so a bond type equal to 1 is reported
            // as yes.
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelBondType")), 1);
        }
        [ExcelFunction(HelpTopic = "26")]
        public static object GalnerelStructuredNote([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelStructuredNote")), 1);
        }
        [ExcelFunction(HelpTopic = "27")]
        public static object GalnerelSubordinatedDebt([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelSubordinatedDebt")), 1);
        }
        [ExcelFunction(HelpTopic = "28")]
        public static object GalnerelPrivateIssue([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPrivateIssue")), 1);
        }
        [ExcelFunction(HelpTopic = "29")]
        public static object GalnerelPerpetual([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPerpetual")), 1);
        }
        [ExcelFunction(HelpTopic = "30")]
        public static object GalnerelMortgageBonds([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMortgageBonds")), 1);
        }
        [ExcelFunction(HelpTopic = "31")]
        public static object GalnerelInternationalBonds([ExcelArgument(Name = "BondID")] string bondId) {
            // Reads GalnerelKindId and reports yes only when it equals 2, so kind 1 gives
            // "result_no". Passing false as zeroIsCorrect changes how SendResultToExcel treats
            // results that cannot be turned into yes/no.
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelKindId")), 2, false);
        }
        [ExcelFunction(HelpTopic = "32")]
        public static object GalnerelFloatingRate([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelFloatingRate")), 1);
        }
        [ExcelFunction(HelpTopic = "33")]
        public static object GalnerelCFI([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCFICode")), true);
        }
        [ExcelFunction(HelpTopic = "34")]
        public static object GalnerelRegistrationDate([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelRegistrationDate"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "35")]
        public static object GalnerelConvertable([ExcelArgument(Name = "BondID")] string bondId) {
            return SendYesOrNoToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelConvertable")), 1);
        }
        [ExcelFunction(HelpTopic = "36")]
        public static object GalnerelStatusName([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelStatusName")), true);
        }
        [ExcelFunction(HelpTopic = "37")]
        public static object GalnerelCouponDescription([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCouponDescription")), true);
        }
        [ExcelFunction(HelpTopic = "38")]
        public static object GalnerelReferenceRate([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelReferenceRate")), true);
        }
        [ExcelFunction(HelpTopic = "39")]
        public static object GalnerelMargin([ExcelArgument(Name = "BondID")] string bondId) {
            // FormatCellAsPercent is applied here, and the value is divided by 100 below so that
            // the percent format shows the service's number.
            RestFuncResult result = RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMargin"), ConvertResultToDouble, FormatCellAsPercent);
            if (result.Status == ERestFuncStatus.Success && result.Value != null) {
                // As with liquidity, only a successful double is changed. For example, a margin of
                // 1.25 is stored as 0.0125.
                if (result.Value is double) {
                    double resultValue = (double)result.Value;
                    result.Value = resultValue / 100;
                }
            }
            return SendResultToExcel(result, true);
        }
        [ExcelFunction(HelpTopic = "40")]
        public static object GalnerelVariableRateType([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelVariableRateType")), true);
        }
        [ExcelFunction(HelpTopic = "41")]
        public static object GalnerelNextCallDate([ExcelArgument(Name = "BondID")] string bondId) {
            // "Next call" and "next put" read the offer-date fields GalnerelCallOffertDate and
            // GalnerelPutOffertDate, not GalnerelCallDate and GalnerelPutDate.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCallOffertDate"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "42")]
        public static object GalnerelNextPutDate([ExcelArgument(Name = "BondID")] string bondId) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPutOffertDate"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "43")]
        public static object GalnerelIssueForecast([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "RatingAgencyID")] string ratingAgencyId, [ExcelArgument(Name = "RatingScaleID")] string ratingScaleId) {
            // Uses the three-key overload, so the agency and scale ids become part of both the
            // request parameters and the id. "forecast_name" is the field read.
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, ratingAgencyId, ratingScaleId, "forecast_name")), true);
        }
        [ExcelFunction(HelpTopic = "44")]
        public static object GalnerelIssueRating([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "RatingAgencyID")] string ratingAgencyId, [ExcelArgument(Name = "RatingScaleID")] string ratingScaleId) {
            // Same request as the forecast function, but it reads "scale_point_name".
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, ratingAgencyId, ratingScaleId, "scale_point_name")), true);
        }
        #endregion

        #region Индикативные котировки

        /// <summary>
        /// Both trailing arguments are optional. A floor id below 1 is replaced by
        /// DEFAULT_TRADING_FLOOR_ID, and an empty price type means the indicative price, both
        /// inside PackagedGetBondcalcTsqLastMeasures.
        /// </summary>
        [ExcelFunction(HelpTopic = "45")]
        public static object GalnerelBondLastPriceDate([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID, [ExcelArgument(Name = "PriceType", Description = "optional")] string priceType = null) {
            return SendResultToExcel(RunRest(() => PackagedGetBondcalcTsqLastMeasures(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, priceType, "freshest_value_date"), ConvertResultToDateTime, FormatCellAsDateTime), true);
        }
        [ExcelFunction(HelpTopic = "46")]
        public static object GalnerelGSpread([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "Date")] string date, [ExcelArgument(Name = "TradingFloorId", Description = "optional")] int tradingFloorId = DEFAULT_TRADING_FLOOR_ID) {
            // Both spreads are always requested, even when the G-spread alone would do.
            object gSpread = SendResultToExcel(RunRest(() => PackagedGetEmissionsEmissionTsquotesByPeriod(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "g_spread"), ConvertResultToDouble), true);
            object tSpread = SendResultToExcel(RunRest(() => PackagedGetEmissionsEmissionTsquotesByPeriod(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "t_spread"), ConvertResultToDouble), true);
            // The G-spread is preferred. If the G-spread output is not a double, the T-spread is
            // used when it is one. If neither is numeric, the G-spread output, such as its error
            // or no-data value, is returned.
            if (gSpread is double) return gSpread; else if (tSpread is double) return tSpread; else return gSpread;
        }
        [ExcelFunction(HelpTopic = "214")]
        public static object GalnerelMarketPrice2([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "Date")] string date, [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId) {
            // Unlike the other quote functions, the trading floor id here has no default and must
            // be supplied.
            return SendResultToExcel(RunRest(() => PackagedGetEmissionsEmissionTsquotesByPeriod(MethodBase.GetCurrentMethod().Name, bondId, date, tradingFloorId, "marketprice2"), ConvertResultToDouble), true);
        }
        [ExcelFunction(HelpTopic = "47")]
        public static object GalnerelBondTradingFloorPriority([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "Date")] string date) {
            // Converts to int for the priority exchange. The list of all exchanges below is
            // returned as received.
            return SendResultToExcel(RunRest(() => PackagedGetEmissionsExchangesWithPriceByDate(MethodBase.GetCurrentMethod().Name, bondId, date, "priority_exchange"), ConvertResultToInt), true);
        }
        [ExcelFunction(HelpTopic = "48")]
        public static object GalnerelBondTradingFloorsAll([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "Date")] string date) {
            return SendResultToExcel(RunRest(() => PackagedGetEmissionsExchangesWithPriceByDate(MethodBase.GetCurrentMethod().Name, bondId, date, "exchanges")), true);
        }
        #endregion

        #region SERVICE METHODS для использования ДО преобразования в UDF

        /// <summary>
        /// A blank or whitespace-only bondId returns RestFuncResult.Error without a service call.
        /// Otherwise the trimmed id is the single request parameter.
        /// </summary>
        private static RestFuncResult PackagedGetBondcalcUdfBondPropsCurrent(string callerName, string bondId, string udfField, bool resultCanBeNull = false) {
            if (string.IsNullOrWhiteSpace(bondId)) {
                return RestFuncResult.Error;
            }
            var bond_id = bondId.Trim();
            var restParams = new object[] { bond_id };
            var uri = "bondcalc/udf_bond_props_current/" + udfField;
            // The id joins the uri and the trimmed bond id with a semicolon. For example, bondId "
            // ABC " with field GalnerelCurrency gives
            // "bondcalc/udf_bond_props_current/GalnerelCurrency;ABC", so each field and bond pair
            // gets its own id.
            var id = uri + ";" + bond_id;
            return CallRestPackageFunction(callerName, uri, restParams, id, resultCanBeNull: resultCanBeNull);
        }
        /// <summary>
        /// This overload is for rating lookups. All three ids are required, and a blank one returns
        /// Error before any call.
        /// </summary>
        private static RestFuncResult PackagedGetBondcalcUdfBondPropsCurrent(string callerName, string bondId, string ratingAgencyId, string ratingScaleId, string udfField, bool resultCanBeNull = false) {
            if (string.IsNullOrWhiteSpace(bondId) || string.IsNullOrWhiteSpace(ratingAgencyId) || string.IsNullOrWhiteSpace(ratingScaleId)) {
                return RestFuncResult.Error;
            }
            var bond_id = bondId.Trim();
            var agency_id = ratingAgencyId.Trim();
            var scale_id = ratingScaleId.Trim();
            var restParams = new object[] { bond_id, agency_id, scale_id };
            var uri = "bondcalc/udf_bond_props_current/" + udfField;
            // The id lists the bond, agency and scale in the same order as restParams, after the
            // uri.
            var id = uri + ";" + bond_id + ";" + agency_id + ";" + scale_id;
            return CallRestPackageFunction(callerName, uri, restParams, id, resultCanBeNull: resultCanBeNull);
        }
        /// <summary>
        /// Prepares a last-measures request. It normalises the floor id and turns priceType into a
        /// numeric code before the call.
        /// </summary>
        private static RestFuncResult PackagedGetBondcalcTsqLastMeasures(string callerName, string bondId, int tradingFloorId, string priceType, string udfField, bool resultCanBeNull = false) {
            if (string.IsNullOrWhiteSpace(bondId)) {
                return RestFuncResult.Error;
            }
            // Zero and negative floor ids both fall back to the default floor.
            if (tradingFloorId < 1) {
                tradingFloorId = DEFAULT_TRADING_FLOOR_ID; //По умолчанию
            }
            // The redemption floor is answered with NoData locally, so no request for it is sent.
            if (tradingFloorId == (int) ETradingGround.Galnerel_Redemption) { //временная проверка, т.к. пакет возвращает ошибку
                return new RestFuncResult(ERestFuncStatus.NoData);
            }
            int pt;
            // A numeric priceType is used as given, with no range check. int.TryParse accepts
            // surrounding spaces, so " 3 " becomes 3.
            if (!int.TryParse(priceType, out pt)) {
                // Only null or "" map to the indicative price. A whitespace-only string is not
                // empty, trims to "", matches no case and returns Error.
                if (string.IsNullOrEmpty(priceType)) {
                    pt = (int)TsqLastMeasuresPriceTypes.Indicative;
                } else {
                    // Names are matched after trimming and lower-casing, so "Bid" and " BID " both
                    // select BuyPrice. Any unlisted name returns Error.
                    switch (priceType.Trim().ToLower()) {
                        case "bid":
                            pt = (int)TsqLastMeasuresPriceTypes.BuyPrice;
                            break;
                        case "ask":
                            pt = (int)TsqLastMeasuresPriceTypes.OfferPrice;
                            break;
                        case "open":
                            pt = (int)TsqLastMeasuresPriceTypes.OpenPrice;
                            break;
                        case "close":
                            pt = (int)TsqLastMeasuresPriceTypes.ClosePrice;
                            break;
                        case "indicative":
                            pt = (int)TsqLastMeasuresPriceTypes.Indicative;
                            break;
                        case "last":
                            pt = (int)TsqLastMeasuresPriceTypes.LastPrice;
                            break;
                        case "min":
                            pt = (int)TsqLastMeasuresPriceTypes.MinPrice;
                            break;
                        case "max":
                            pt = (int)TsqLastMeasuresPriceTypes.MaxPrice;
                            break;
                        case "average":
                            pt = (int)TsqLastMeasuresPriceTypes.AveragePrice;
                            break;
                        case "market":
                            pt = (int)TsqLastMeasuresPriceTypes.MarketPrice;
                            break;
                        case "admitted":
                            pt = (int)TsqLastMeasuresPriceTypes.AdmittedQuote;
                            break;
                        default:
                            return RestFuncResult.Error;
                    }
                }
            }
            var bond_id = bondId.Trim();
            var restParams = new object[] { bond_id, tradingFloorId, pt };
            var uri = "bondcalc/tsq_last_measures/" + udfField;
            // The id uses the resolved floor id and numeric price code, not the raw arguments. So
            // an omitted floor and an explicit default floor give the same id, as do "bid" and its
            // numeric code.
            var id = string.Format("{0};{1};{2};{3}", uri, bond_id, tradingFloorId, pt);
            return CallRestPackageFunction(callerName, uri, restParams, id, resultCanBeNull: resultCanBeNull);
        }

        private static RestFuncResult PackagedGetEmissionsEmissionTsquotesByPeriod(string callerName, string bondId, string date, int tradingFloorId, string udfField) {
            DateTime dateValue;
            // The bond id and date must both be present, and the trimmed date must parse through
            // Utils.TryParseAsDateTime. Otherwise Error is returned before any call.
            if (string.IsNullOrWhiteSpace(bondId) || string.IsNullOrWhiteSpace(date) || !Utils.TryParseAsDateTime(date.Trim(), out dateValue)) {
                return RestFuncResult.Error;
            }
            string dateStr;
            // The parsed date is sent in yyyy-MM-dd form, so different input spellings of one day
            // produce the same parameters and id.
            Utils.TryDateFormat(dateValue, "yyyy-MM-dd", out dateStr);
            var bond_id = bondId.Trim();
            // The parameter order here is date, bond, floor. The exchanges helper below uses bond,
            // date.
            var restParams = new object[] { dateStr, bond_id, tradingFloorId };
            var uri = "emissions/emission_tsquotes_by_period/" + udfField;
            var id = string.Format("{0};{1};{2};{3}", uri, dateStr, bond_id, tradingFloorId);
            // This helper has no resultCanBeNull parameter. It passes an empty TimeSpan? and false
            // positionally to CallRestPackageFunction.
            return CallRestPackageFunction(callerName, uri, restParams, id, default(TimeSpan?), false);
        }

        /// <summary>
        /// Uses the same date checks and yyyy-MM-dd formatting as the quotes helper, but has no
        /// trading floor.
        /// </summary>
        private static RestFuncResult PackagedGetEmissionsExchangesWithPriceByDate(string callerName, string bondId, string date, string udfField, bool resultCanBeNull = false) {
            DateTime dateValue;
            if (string.IsNullOrWhiteSpace(bondId) || string.IsNullOrWhiteSpace(date) || !Utils.TryParseAsDateTime(date.Trim(), out dateValue)) {
                return RestFuncResult.Error;
            }
            string dateStr;
            Utils.TryDateFormat(dateValue, "yyyy-MM-dd", out dateStr);
            var bond_id = bondId.Trim();
            var restParams = new object[] { bond_id, dateStr };
            var uri = "emissions/exchanges_with_price_by_date/" + udfField;
            // The id is the uri, the trimmed bond id and the formatted date, joined by semicolons.
            var id = uri + ";" + bond_id + ";" + dateStr;
            return CallRestPackageFunction(callerName, uri, restParams, id, resultCanBeNull: resultCanBeNull);
        }

        /// <summary>
        /// Turns an integer flag into localized text using Language's dictionary. Results that are
        /// not integers go to SendResultToExcel with zeroIsCorrect.
        /// </summary>
        private static object SendYesOrNoToExcel(RestFuncResult result, int valueOfYes = 1, bool zeroIsCorrect = true) {
            // NoData is answered with the localized "no_data" text before the value is examined.
            if (result.Status == ERestFuncStatus.NoData) {
                return LocalizationLibrary.GetDictionary(Language).GetTranslation("no_data");
            }
            // Both Success and HasData are treated as carrying a value.
            if (result.Status == ERestFuncStatus.Success || result.Status == ERestFuncStatus.HasData) {
                int value;
                // The value is parsed from its string form, so "1" and 1 both match. "1.0" does
                // not parse as an int and falls through to SendResultToExcel.
                if (int.TryParse(result.Value.ToString(), out value)) {
                    return LocalizationLibrary.GetDictionary(Language).GetTranslation(value == valueOfYes ? "result_yes" : "result_no");
                }
            }
            // Errors and non-integer values reach here. zeroIsCorrect is true by default and false
            // only for GalnerelInternationalBonds.
            return SendResultToExcel(result, zeroIsCorrect);
        }
        #endregion
    }
}
