/*
 * Exposes bond analytics as Excel worksheet functions. Each one hands RunRest a request lambda, a
 * converter lambda and sometimes a cell-formatting lambda, then passes the result to
 * SendResultToExcel. The request lambdas call one of five private Packaged helpers. Each helper
 * validates and trims its inputs, turns the date into yyyy-MM-dd, builds a REST path from a fixed
 * prefix plus the requested field name, and builds a semicolon-joined key. It then calls
 * Main.CallRestPackageFunction. A few functions round or rescale the double after a successful
 * call, and the G-spread function retries with a second field when the first call does not
 * succeed.
 */
using ExcelDna.Integration;
using System;
using System.Reflection;
using ObneRen.Groups.Includes;
using GalnerelAddIn.Libs;

namespace ObneRen.Groups {
    /// <summary>
    /// Derives from Main, whose static RunRest, ConvertResultToDouble, ConvertResultToDateTime,
    /// FormatCellAsPercent, FormatCellAsDateTime, SendResultToExcel and CallRestPackageFunction are
    /// used here. Each public static method carries ExcelFunction with a HelpTopic, and its
    /// ExcelArgument names are what the worksheet shows for the parameters.
    /// </summary>
    public class FunctionsGroupCalculator : Main {
        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "49")]
        public static object GalnerelOutstandingFaceValue(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date", Description = "optional")] string date
        ) {
            // No price argument is exposed here, so the fixed clean price string "100.0" is sent
            // to the ByRelCleanPrice endpoint and the OutstandingNominal field is requested.
            // Because the date is marked optional, a blank date makes the helper fall back to
            // DateTime.Now.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, "100.0", date, "OutstandingNominal"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            // The converted double, or the error status from validation or the request, goes back
            // to the cell unchanged.
            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "50")]
        public static object GalnerelCalcCY(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // This uses the three-lambda form of RunRest, which adds FormatCellAsPercent for the
            // calling cell. Only the CY, YTM, YTP, YTMnom and YTPnom functions pass that
            // formatter.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "CY"); },
                (r) => { return ConvertResultToDouble(r); },
                (cell) => { FormatCellAsPercent(cell); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "51")]
        public static object GalnerelCalcYTM(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests the YTMeff field, the effective yield to maturity, for the given clean
            // price and date, and formats the cell as a percent.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTMeff"); },
                (r) => { return ConvertResultToDouble(r); },
                (cell) => { FormatCellAsPercent(cell); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "52")]
        public static object GalnerelCalcYTP(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests YTOeff rather than a YTP-named field, so the worksheet name and the field
            // name differ; the result is percent-formatted like YTM.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTOeff"); },
                (r) => { return ConvertResultToDouble(r); },
                (cell) => { FormatCellAsPercent(cell); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "53")]
        public static object GalnerelCalcDuration(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Asks for DurationToMaturityDays and returns the raw double with no cell formatting,
            // so the number is shown in days as the server returns it.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "DurationToMaturityDays"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "54")]
        public static object GalnerelCalcDurationToPutCall(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // This is the put/call counterpart of the duration function above, using the
            // DurationToPutCallDays field and the same validation path.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "DurationToPutCallDays"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "55")]
        public static object GalnerelCalcConv(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests ConvexityToMaturity; with no formatter lambda, the cell keeps whatever
            // number format it already has.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "ConvexityToMaturity"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "56")]
        public static object GalnerelCalcConvToPutCall(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests ConvexityToPutCall through the same ByRelCleanPrice helper, with no
            // post-processing.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "ConvexityToPutCall"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "57")]
        public static object GalnerelCalcGSpread(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // The first attempt asks for the GSpread field.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "GSpread"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            // Any status other than Success, whether from validation, the request or conversion,
            // falls through to the TSpread request below.
            if (res.Status == ERestFuncStatus.Success) {
                return SendResultToExcel(res);
            }

            // The second request reuses the same bondId, price and date. An input that failed
            // validation the first time, such as a blank BondID or a negative price, fails again
            // here, and that second error is what the cell receives.
            var tSpreadRes = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "TSpread"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            // Whatever TSpread produces is returned, even if it is also an error, so a caller
            // cannot tell from the cell which of the two fields was tried last.
            return SendResultToExcel(tSpreadRes);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "58")]
        public static object GalnerelCalcZSpread(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price,
            [ExcelArgument(Name = "CalcTo", Description = "optional")] int calcTo = 0
         ) {
            // The empty initial value never reaches a request, because the default branch returns
            // before RunRest is called.
            string calcField = string.Empty;

            // CalcTo selects the curve: 0, the default when omitted, maps to ZSpreadGCurve and 1
            // to ZSpreadSwap. Any other integer answers #VALUE! before any request is made.
            switch (calcTo) {
                case 0:
                    calcField = "ZSpreadGCurve";
                    break;
                case 1:
                    calcField = "ZSpreadSwap";
                    break;
                default:
                    // This branch returns RestFuncResult.Error through SendResultToExcel directly
                    // and skips RunRest, so no REST call or cache key is made for an unsupported
                    // CalcTo.
                    return SendResultToExcel(RestFuncResult.Error);
            }

            // The lambda captures calcField, so the field chosen by the switch is the one appended
            // to the bondcalc/ByRelCleanPrice/ path.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, calcField); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "59")]
        public static object GalnerelCalcPVBPToMaturity(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests PVBPToMaturity and returns it without rounding or formatting.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "PVBPToMaturity"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "60")]
        public static object GalnerelCalcPVBPToPutCall(
             [ExcelArgument(Name = "BondID")] string bondId,
             [ExcelArgument(Name = "Date")] string date,
             [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests PVBPToPutCall with the same inputs and handling as the maturity variant
            // above.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "PVBPToPutCall"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "61")]
        public static object GalnerelCalcModifiedDurationToMaturity(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests ModifiedDurationToMaturity; the value is passed through as converted.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "ModifiedDurationToMaturity"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "62")]
        public static object GalnerelCalcModifiedDurationToPutCall(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests ModifiedDurationToPutCall, the put/call counterpart of the function above.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "ModifiedDurationToPutCall"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "63")]
        public static object GalnerelCalcYTMnom(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Asks for the YTMnom field, the nominal yield to maturity, and applies percent
            // formatting like the effective variant.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTMnom"); },
                (r) => { return ConvertResultToDouble(r); },
                (cell) => { FormatCellAsPercent(cell); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "64")]
        public static object GalnerelCalcYTPnom(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests the YTOnom field and formats the cell as a percent.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTOnom"); },
                (r) => { return ConvertResultToDouble(r); },
                (cell) => { FormatCellAsPercent(cell); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "65")]
        public static object GalnerelCalcYTMsim(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // The simple-yield variants, YTMsimple here and YTOsimple below, pass no formatter, so
            // unlike the effective and nominal yields their cells are not percent-formatted.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTMsimple"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "66")]
        public static object GalnerelCalcYTPsim(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests YTOsimple through the ByRelCleanPrice helper.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTOsimple"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "199")]
        public static object GalnerelCalcFRNDM(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests DiscountMargin, which is rounded below before it is returned.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "DiscountMargin"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            // Rounding happens only when the call succeeded and the converter produced a boxed
            // double; any other value is left as it is. Casting to decimal changes the stored type
            // from double to decimal, and a NaN or out-of-range double makes that cast throw
            // OverflowException.
            if ((res.Status == ERestFuncStatus.Success) && (res.Value != null)) {
                if (res.Value is double) {
                    var v = (double)res.Value;
                    // Math.Round on a decimal defaults to rounding half to even. For example,
                    // 12.345 becomes 12.34 and 12.355 becomes 12.36.
                    res.Value = Math.Round((decimal)v, 2);
                }
            }

            // Every function that post-rounds its value passes true as the second argument of
            // SendResultToExcel.
            return SendResultToExcel(res, true);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "200")]
        public static object GalnerelCalcFRNYTMest(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests YTMFloatersEstimated, which is scaled and rounded below instead of being
            // percent-formatted.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTMFloatersEstimated"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            if ((res.Status == ERestFuncStatus.Success) && (res.Value != null)) {
                if (res.Value is double) {
                    var v = (double)res.Value;
                    // The fraction is multiplied by 100 and kept to three decimals. For example,
                    // 0.0523456 becomes 5.23456 and then 5.235.
                    res.Value = Math.Round((decimal)v * 100, 3);
                }
            }

            return SendResultToExcel(res, true);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "219")]
        public static object GalnerelCalcYTW(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests the YTW field, which is post-processed the same way as the floater yield
            // above.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTW"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            if ((res.Status == ERestFuncStatus.Success) && (res.Value != null)) {
                if (res.Value is double) {
                    var v = (double)res.Value;
                    // Same scaling as the floater yield: 0.0412345 becomes 4.12345 and then 4.123.
                    res.Value = Math.Round((decimal)v * 100, 3);
                }
            }

            return SendResultToExcel(res, true);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "220")]
        public static object GalnerelCalcYTB(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests the YTB field, with the same success check and scaling as YTW.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTB"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            if ((res.Status == ERestFuncStatus.Success) && (res.Value != null)) {
                if (res.Value is double) {
                    var v = (double)res.Value;
                    // The value is multiplied by 100 before the three-decimal rounding, so the
                    // cell shows percent points rather than a fraction.
                    res.Value = Math.Round((decimal)v * 100, 3);
                }
            }

            return SendResultToExcel(res, true);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "221")]
        public static object GalnerelCalcYTWdate(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests YTWExerciseDate and converts it with ConvertResultToDateTime.
            // FormatCellAsDateTime is passed so the cell displays the value as a date.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTWExerciseDate"); },
                (r) => { return ConvertResultToDateTime(r); },
                (cell) => { FormatCellAsDateTime(cell); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "222")]
        public static object GalnerelCalcYTBdate(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests YTBExerciseDate and uses the same date converter and formatter as the YTW
            // date function.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "YTBExerciseDate"); },
                (r) => { return ConvertResultToDateTime(r); },
                (cell) => { FormatCellAsDateTime(cell); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "223")]
        public static object GalnerelCalcFRNDurationEstimated(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests DurationToMaturityYearsFloatersEstimated, which is rounded below without
            // scaling.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "DurationToMaturityYearsFloatersEstimated"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            if ((res.Status == ERestFuncStatus.Success) && (res.Value != null)) {
                if (res.Value is double) {
                    var v = (double)res.Value;
                    // Rounds to three decimals with no multiplication, so 3.14159 becomes 3.142.
                    res.Value = Math.Round((decimal)v, 3);
                }
            }

            return SendResultToExcel(res, true);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "224")]
        public static object GalnerelCalcFRNModifiedDurationEstimated(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price
        ) {
            // Requests ModifiedDurationFloatersEstimated, handled the same way as the estimated
            // duration above.
            var res = RunRest(
                () => { return PackagedGetBondcalcByRelCleanPrice(MethodBase.GetCurrentMethod().Name, bondId, price, date, "ModifiedDurationFloatersEstimated"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            if ((res.Status == ERestFuncStatus.Success) && (res.Value != null)) {
                if (res.Value is double) {
                    var v = (double)res.Value;
                    // Applies the same three-decimal rounding without scaling as the estimated
                    // duration.
                    res.Value = Math.Round((decimal)v, 3);
                }
            }

            return SendResultToExcel(res, true);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "67")]
        public static object GalnerelACI(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date
        ) {
            // Accrued interest needs no price, so the emissions/aci/ helper is used. Its date is
            // optional and falls back to DateTime.Now when blank.
            var res = RunRest(
                () => { return PackagedGetEmissionACI(MethodBase.GetCurrentMethod().Name, bondId, date, "ACI"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "68")]
        public static object GalnerelCleanPriceCalcYTM(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "YTM")] string ytm
        ) {
            // This reverses the direction of the other functions: it sends a yield and asks for
            // CleanPricePercent. The helper rejects a blank date here instead of defaulting it.
            var res = RunRest(
                () => { return PackagedGetBondcalcByYeldToMaturityEff(MethodBase.GetCurrentMethod().Name, bondId, ytm, date, "CleanPricePercent"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res, false);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "69")]
        public static object GalnerelCleanPriceCalcYTP(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "YTP")] string ytp
        ) {
            // Same as the YTM-based clean price, but it calls the ByYeldToOffertEff path with the
            // YTP argument.
            var res = RunRest(
                () => { return PackagedGetBondcalcByYeldToOffertEff(MethodBase.GetCurrentMethod().Name, bondId, ytp, date, "CleanPricePercent"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(res, false);
        }

        // ========================================="=========================================
        [ExcelFunction(HelpTopic = "70")]
        public static object GalnerelOutstandingFaceValueIndexed(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date
        ) {
            // Reads outstanding_nominal_price from emissions/nonquot_diachronic_props/. Unlike
            // GalnerelOutstandingFaceValue, this helper rejects a blank date, so the date is
            // required here.
            var result = RunRest(
                () => { return PackagedGetEmissionsNonquotDiachronicProps(MethodBase.GetCurrentMethod().Name, bondId, date, "outstanding_nominal_price"); },
                (r) => { return ConvertResultToDouble(r); }
            );

            return SendResultToExcel(result);
        }

        // PACKAGED ==================================="=========================================
        private static RestFuncResult PackagedGetBondcalcByRelCleanPrice(
            string callerName, string bondId, string price, string date, string udfField
        ) {
            // Validation failures return RestFuncResult.Error before any request is made. A null,
            // empty or whitespace-only BondID or price is rejected.
            if (string.IsNullOrWhiteSpace(bondId)) { return RestFuncResult.Error; }
            if (string.IsNullOrWhiteSpace(price)) { return RestFuncResult.Error; }

            double p = 0;
            // The price must parse as a double and must not be negative; zero is accepted. The
            // parsed value p is used only for this check, because the request carries the string
            // form built below.
            if (!Utils.TryConvertToDouble(price, out p) || (p < 0.0)) { return RestFuncResult.Error; }

            DateTime dtDate = DateTime.Now;
            // A blank date falls back to DateTime.Now. A non-blank date that fails to parse is an
            // error rather than being silently replaced.
            if (!string.IsNullOrWhiteSpace(date) && !Utils.TryParseAsDateTime(date.Trim(), out dtDate)) { return RestFuncResult.Error; }

            string strDate = "";
            // The Boolean result of TryDateFormat is not checked, so strDate is whatever the call
            // leaves in it.
            Utils.TryDateFormat(dtDate, "yyyy-MM-dd", out strDate);

            var pBondId = bondId.Trim();
            var pPrice = Utils.ToDoubleString(price.Trim());

            // The order is BondID, price, date, which is the order CallRestPackageFunction
            // receives them.
            var aParams = new object[3] { pBondId, pPrice, strDate };
            var aUri = "bondcalc/ByRelCleanPrice/" + udfField;
            // The key joins the full URI, BondID, price and date with semicolons. A call for CY
            // with BondID "B1" therefore produces "bondcalc/ByRelCleanPrice/CY;B1;" followed by
            // the normalised price, another semicolon and the yyyy-MM-dd date. Two cells that
            // differ only in the requested field get different keys.
            var aKey = aUri + ";" + pBondId + ";" + pPrice + ";" + strDate;
            return Main.CallRestPackageFunction(callerName, aUri, aParams, aKey);
        }

        private static RestFuncResult PackagedGetEmissionACI(
           string callerName, string bondId, string date, string udfField
        ) {
            // Only BondID is validated here, because the accrued interest request carries no
            // price.
            if (string.IsNullOrWhiteSpace(bondId)) { return RestFuncResult.Error; }

            DateTime dtDate = DateTime.Now;
            // The date handling matches the clean-price helper: blank means DateTime.Now, and
            // unparseable means Error.
            if (!string.IsNullOrWhiteSpace(date) && !Utils.TryParseAsDateTime(date.Trim(), out dtDate)) { return RestFuncResult.Error; }

            string strDate = "";
            Utils.TryDateFormat(dtDate, "yyyy-MM-dd", out strDate);

            var pBondId = bondId.Trim();

            var aParams = new object[2] { pBondId, strDate };
            var aUri = "emissions/aci/" + udfField;
            // The key has three parts because there is no price, so it is the URI, the BondID and
            // the date.
            var aKey = aUri + ";" + pBondId + ";" + strDate;
            return Main.CallRestPackageFunction(callerName, aUri, aParams, aKey);
        }

        private static RestFuncResult PackagedGetBondcalcByYeldToMaturityEff(
            string callerName, string bondId, string ytm, string date, string udfField
        ) {
            if (string.IsNullOrWhiteSpace(bondId)) { return RestFuncResult.Error; }
            if (string.IsNullOrWhiteSpace(ytm)) { return RestFuncResult.Error; }

            DateTime dtDate = DateTime.Now;
            // With || instead of &&, a blank date is rejected outright, so a date is mandatory for
            // yield-to-price calls.
            if (string.IsNullOrWhiteSpace(date) || !Utils.TryParseAsDateTime(date.Trim(), out dtDate)) { return RestFuncResult.Error; }

            string strDate = "";
            Utils.TryDateFormat(dtDate, "yyyy-MM-dd", out strDate);

            var pBondId = bondId.Trim();
            // The normalised yield string is used in both the parameters and the key, in the same
            // slot that the price occupies in the clean-price helper.
            var pYtm = Utils.ToDoubleString(ytm.Trim());

            var aParams = new object[3] { pBondId, pYtm, strDate };
            var aUri = "bondcalc/ByYeldToMaturityEff/" + udfField;
            var aKey = aUri + ";" + pBondId + ";" + pYtm + ";" + strDate;
            // Parameters and key follow the same order as the clean-price helper: BondID, value,
            // date.
            return Main.CallRestPackageFunction(callerName, aUri, aParams, aKey);
        }

        private static RestFuncResult PackagedGetBondcalcByYeldToOffertEff(
          string callerName, string bondId, string ytp, string date, string udfField
        ) {
            if (string.IsNullOrWhiteSpace(bondId)) { return RestFuncResult.Error; }
            if (string.IsNullOrWhiteSpace(ytp)) { return RestFuncResult.Error; }

            DateTime dtDate = DateTime.Now;
            // As in the YTM-based helper, a blank date returns Error instead of defaulting to the
            // current date.
            if (string.IsNullOrWhiteSpace(date) || !Utils.TryParseAsDateTime(date.Trim(), out dtDate)) { return RestFuncResult.Error; }

            string strDate = "";
            Utils.TryDateFormat(dtDate, "yyyy-MM-dd", out strDate);

            var pBondId = bondId.Trim();
            var pYtp = Utils.ToDoubleString(ytp.Trim());

            var aParams = new object[3] { pBondId, pYtp, strDate };
            // This is the only difference from the YTM-based helper: the path segment is
            // ByYeldToOffertEff.
            var aUri = "bondcalc/ByYeldToOffertEff/" + udfField;
            var aKey = aUri + ";" + pBondId + ";" + pYtp + ";" + strDate;
            return Main.CallRestPackageFunction(callerName, aUri, aParams, aKey);
        }

        private static RestFuncResult PackagedGetEmissionsNonquotDiachronicProps(
            string callerName, string bondId, string date, string udfField
        ) {
            // Requires a non-blank BondID; no price or yield is involved.
            if (string.IsNullOrWhiteSpace(bondId)) { return RestFuncResult.Error; }

            DateTime dtDate;
            // dtDate needs no initial value, because the || short-circuit returns on a blank date,
            // and otherwise TryParseAsDateTime assigns it through its out parameter before
            // TryDateFormat reads it.
            if (string.IsNullOrWhiteSpace(date) || !Utils.TryParseAsDateTime(date.Trim(), out dtDate)) { return RestFuncResult.Error; }

            string strDate = "";
            Utils.TryDateFormat(dtDate, "yyyy-MM-dd", out strDate);

            var pBondId = bondId.Trim();

            var aParams = new object[2] { pBondId, strDate };
            var aUri = "emissions/nonquot_diachronic_props/" + udfField;
            // The key is the URI plus BondID and date, so each requested field and date is keyed
            // separately.
            var aKey = aUri + ";" + pBondId + ";" + strDate;
            return Main.CallRestPackageFunction(callerName, aUri, aParams, aKey);
        }
    }
}
