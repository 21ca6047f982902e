/*
 * Exposes bond analytics as Excel worksheet functions through Excel-DNA, where each function
 * validates its text arguments and reads one named field from a REST service reply. Most functions
 * go through RestGetUdfByRelCleanPrice, which normalizes bond id, clean price and date and calls
 * the package endpoint bondcalc/ByRelCleanPrice/<field>. The two price-from-yield functions and
 * the indexed face value use dedicated helpers instead, which build a service client inside a
 * delegate and hand it, with a cache region, to CallRestFunction. Every helper first returns the
 * authorization or Function Wizard message if there is one, then #VALUE! for a blank bond id, and
 * only then sends a request. An optional formatting action runs on the result last.
 */
using ExcelDna.Integration;
using GalnerelAddIn.REST;
using ObneRenServ.Consts;
using System.Collections.Generic;
using System.Reflection;

using ObneRen.Groups.Includes;

namespace ObneRen.Groups
{
    /// <summary>
    /// Holds the calculator group's worksheet functions, and each public static method is
    /// registered as a UDF. Each one passes its own name, read by reflection with
    /// MethodInfo.GetCurrentMethod().Name, as callerName to the helpers below, so renaming a method
    /// changes the name those helpers receive.
    /// </summary>
    public class FunctionsGroupCalculator : Main
    {
        [ExcelFunction(HelpTopic = "18")]
        public static object GalnerelOutstandingFaceValue(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date", Description = "optional")] string date)
        {
            // Face value does not depend on a market price, but the helper returns #VALUE! for an
            // empty price, so a fixed relative price of 100.0 fills that slot. The
            // OutstandingNominal field is then read from the ByRelCleanPrice reply.
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, "100.0", date, "OutstandingNominal", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "48")]
        public static object GalnerelCalcCY([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            // Yield-type results (CY here, and the YTM and YTP variants below) also pass
            // FormatCellAsPercent, which the helper calls with the converted result after the
            // request returns.
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "CY", ConvertResultToDouble, FormatCellAsPercent);
        }

        [ExcelFunction(HelpTopic = "49")]
        public static object GalnerelCalcYTM([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            // The effective yield to maturity is read from field YTMeff, while GalnerelCalcYTMnom
            // reads the nominal YTMnom from the same endpoint with the same arguments.
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "YTMeff", ConvertResultToDouble, FormatCellAsPercent);
        }

        [ExcelFunction(HelpTopic = "50")]
        public static object GalnerelCalcYTP([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            // The put/call yield is served under the YTO field names (YTOeff here, YTOnom in the
            // nominal variant), not under a YTP name.
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "YTOeff", ConvertResultToDouble, FormatCellAsPercent);
        }

        [ExcelFunction(HelpTopic = "51")]
        public static object GalnerelCalcDuration([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            // The field name shows the duration comes back in days. Only ConvertResultToDouble is
            // applied and no percent formatting is done.
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "DurationToMaturityDays", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "52")]
        public static object GalnerelCalcDurationToPutCall([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "DurationToPutCallDays", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "57")]
        public static object GalnerelCalcConv([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "ConvexityToMaturity", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "58")]
        public static object GalnerelCalcConvToPutCall([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "ConvexityToPutCall", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "66")]
        public static object GalnerelCalcGSpread([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            // The first request asks for GSpread, converted to double.
            object result = RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "GSpread", ConvertResultToDouble);
            double val;
            // A null result, or one whose text does not parse as a double (an Excel error value or
            // a message string), counts as no G-spread. For example, if GSpread yields #VALUE!,
            // TryParse fails and the branch below runs.
            if (result == null || !double.TryParse(result.ToString(), out val))
            {
                // The fallback repeats the identical request with field TSpread. If the
                // authorization check failed on the first call it returns the same message again,
                // so that message is what the cell shows.
                result = RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "TSpread", ConvertResultToDouble);
            }
            return result;
        }

        [ExcelFunction(HelpTopic = "63")]
        public static object GalnerelCalcZSpread([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price,
            [ExcelArgument(Name = "CalcTo", Description = "optional")] int calcTo = 0)
        {
            // Only calcTo equal to 1 selects ZSpreadSwap. The default 0, and any other value such
            // as 2 or -1, selects ZSpreadGCurve.
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, (calcTo == 1 ? "ZSpreadSwap" : "ZSpreadGCurve"), ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "5")]
        public static object GalnerelACI([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date)
        {
            // Accrued interest does not use the price either, so the same fixed 100.0 is sent as
            // for the outstanding face value.
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, "100.0", date, "ACI", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "67")]
        public static object GalnerelCalcPVBPToMaturity([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "PVBPToMaturity", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "68")]
        public static object GalnerelCalcPVBPToPutCall([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "PVBPToPutCall", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "69")]
        public static object GalnerelCalcModifiedDurationToMaturity([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "ModifiedDurationToMaturity", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "70")]
        public static object GalnerelCalcModifiedDurationToPutCall([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "ModifiedDurationToPutCall", ConvertResultToDouble);
        }

        [ExcelFunction(HelpTopic = "64")]
        public static object GalnerelCleanPriceCalcYTM([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "YTM")] string ytm)
        {
            // This is the inverse direction: a yield goes in and CleanPricePercent comes out of
            // the by-yield endpoint. The outcome then passes through ShowNoDataIfZero before it
            // reaches the cell.
            return ShowNoDataIfZero(RestGetGalnerelCleanPriceCalcYTM(MethodInfo.GetCurrentMethod().Name, bondId, ytm, date, "CleanPricePercent", ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "72")]
        public static object GalnerelCalcYTMnom([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "YTMnom", ConvertResultToDouble, FormatCellAsPercent);
        }

        [ExcelFunction(HelpTopic = "73")]
        public static object GalnerelCalcYTPnom([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "CPrice")] string price)
        {
            return RestGetUdfByRelCleanPrice(MethodInfo.GetCurrentMethod().Name, bondId, price, date, "YTOnom", ConvertResultToDouble, FormatCellAsPercent);
        }

        [ExcelFunction(HelpTopic = "65")]
        public static object GalnerelCleanPriceCalcYTP([ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "YTP")] string ytp)
        {
            return ShowNoDataIfZero(RestGetGalnerelCleanPriceCalcYTP(MethodInfo.GetCurrentMethod().Name, bondId, ytp, date, "CleanPricePercent", ConvertResultToDouble));
        }

        [ExcelFunction(HelpTopic = "93")]
        public static object GalnerelOutstandingFaceValueIndexed(
            [ExcelArgument(Name = "BondID")] string bondId,
            [ExcelArgument(Name = "Date")] string date)
        {
            // Uses a different service and field (outstanding_nominal_price) and takes no price
            // argument. Its date must parse, because this helper has no fallback to today.
            return RestGalnerelOutstandingFaceValueIndexed(MethodInfo.GetCurrentMethod().Name, bondId, date, "outstanding_nominal_price", ConvertResultToDouble);
        }

        #region Utils

        /// <summary>
        /// Shared path for every function that reads a field from bondcalc/ByRelCleanPrice. The
        /// endpoint path is built from udfField, and args go in the fixed order bond id, price,
        /// date.
        /// </summary>
        private static object RestGetUdfByRelCleanPrice(string callerName, string bondId, string price, string date, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            // A non-empty message means the call is inside the Function Wizard or the user is not
            // authorized. That text is returned as the cell value, and no validation or request
            // happens.
            string notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != string.Empty)
            {
                return notAuthorizedMessage;
            }
            if (string.IsNullOrWhiteSpace(bondId)) { return ExcelError.ExcelErrorValue; }
            // Only null or empty is rejected for price, so a whitespace price gets past this check
            // and is trimmed to an empty string before conversion.
            if (string.IsNullOrEmpty(price)) { return ExcelError.ExcelErrorValue; }

            string bondIdTrimmed = bondId.Trim();
            string priceString = GalnerelAddIn.Libs.Utils.ToDoubleString(price.Trim());
            string dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date.Trim());
            // An unparseable or empty date does not fail here. It falls back to the current
            // moment, unlike the three helpers below, which return #VALUE! in that case.
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                dateInMySqlFormat = GalnerelAddIn.Libs.Utils.DateTimeToMySqlFormat(System.DateTime.Now);
            }

            object[] args = new object[3] { bondIdTrimmed, priceString, dateInMySqlFormat };
            // The key starts with the full endpoint path including udfField, so the same bond,
            // price and date under different fields (CY versus YTMeff) give distinct keys.
            string cacheKeyParts = "bondcalc/ByRelCleanPrice/" + udfField + ";" + bondIdTrimmed + ";" + priceString + ";" + dateInMySqlFormat;
            object result = CallRestPackageFunction(callerName, "bondcalc/ByRelCleanPrice/" + udfField, args, cacheKeyParts, funcConvert);

            // Formatting runs only after the result is obtained, and it runs for error and message
            // results as well, because the value is not inspected first.
            if (funcFormat != null)
            {
                funcFormat(result);
            }
            return result;
        }

        /// <summary>
        /// Computes from a yield to maturity. Unlike the relative-price helper, it does not trim
        /// bondId or ytm, and it rejects a date that does not parse.
        /// </summary>
        private static object RestGetGalnerelCleanPriceCalcYTM(string callerName, string bondId, string ytm, string date, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != string.Empty)
            {
                return notAuthorizedMessage;
            }
            if (string.IsNullOrWhiteSpace(bondId)) { return ExcelError.ExcelErrorValue; }
            if (string.IsNullOrEmpty(ytm)) { return ExcelError.ExcelErrorValue; }

            // The converted yield replaces the parameter, so the client call, args and cache key
            // below all use the normalized text.
            ytm = GalnerelAddIn.Libs.Utils.ToDoubleString(ytm);

            string dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }
            object[] args = new object[] { bondId, ytm, dateInMySqlFormat };
            // The key holds only bond id, yield and date, without udfField. The
            // BondsCleanPriceCalcYTM region is what keeps it apart from other requests that share
            // those values.
            string cacheKeyParts = bondId + ";" + ytm + ";" + dateInMySqlFormat;
            CacheRegions cacheRegion = CacheRegions.BondsCleanPriceCalcYTM;

            object result = CallRestFunction(
                callerName,
                args,
                cacheKeyParts,
                cacheRegion,
                udfField,
                delegate ()
                {
                    // The delegate gets a REST client and applies the class-wide ConnectionTimeout
                    // before the request. It then trims the raw reply to the listed fields with
                    // PrepareData, and CallRestFunction picks udfField out of that result.
                    BondCalc bondCalc = Libs.Com.Utils.GetInstance().GetRestBondCalcInstance();
                    bondCalc.ConnectionTimeout = ConnectionTimeout;
                    return PrepareData(bondCalc.ByYeldToMaturityEff(bondId, ytm, dateInMySqlFormat), RequestFields.LIST_FIELDS_BY_YELD_TO_MATURITY_EFF);
                }, // Возвращается  Dictionary из RequestFields.LIST_FIELDS_BY_YELD_TO_MATURITY_EFF
                funcConvert
                );

            if (funcFormat != null)
            {
                funcFormat(result);
            }
            return result;
        }
        /// <summary>
        /// Same steps as the YTM helper, but it calls the yield-to-offer endpoint and caches in the
        /// BondsCleanPriceCalcYTP region.
        /// </summary>
        private static object RestGetGalnerelCleanPriceCalcYTP(string callerName, string bondId, string ytp, string date, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != string.Empty)
            {
                return notAuthorizedMessage;
            }
            if (string.IsNullOrWhiteSpace(bondId)) { return ExcelError.ExcelErrorValue; }
            if (string.IsNullOrEmpty(ytp)) { return ExcelError.ExcelErrorValue; }

            ytp = GalnerelAddIn.Libs.Utils.ToDoubleString(ytp);

            string dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }
            object[] args = new object[] { bondId, ytp, dateInMySqlFormat };
            string cacheKeyParts = bondId + ";" + ytp + ";" + dateInMySqlFormat;
            CacheRegions cacheRegion = CacheRegions.BondsCleanPriceCalcYTP;

            object result = CallRestFunction(
                callerName,
                args,
                cacheKeyParts,
                cacheRegion,
                udfField,
                delegate ()
                {
                    BondCalc bondCalc = Libs.Com.Utils.GetInstance().GetRestBondCalcInstance();
                    bondCalc.ConnectionTimeout = ConnectionTimeout;
                    return PrepareData(bondCalc.ByYeldToOffertEff(bondId, ytp, dateInMySqlFormat), RequestFields.LIST_FIELDS_BY_YELD_TO_OFFERT_EFF);
                }, // Возвращается  Dictionary из RequestFields.LIST_FIELDS_BY_YELD_TO_OFFERT_EFF
                funcConvert
                );

            if (funcFormat != null)
            {
                funcFormat(result);
            }
            return result;

        }
        /// <summary>
        /// Takes no price. It queries the emissions service for date-dependent properties of the
        /// bond and reads udfField from the fields kept by PrepareData.
        /// </summary>
        private static object RestGalnerelOutstandingFaceValueIndexed(string callerName, string bondId, string date, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != string.Empty)
            {
                return notAuthorizedMessage;
            }
            // Only the bond id is checked for blank here, because no price or yield argument
            // exists.
            if (string.IsNullOrWhiteSpace(bondId)) { return ExcelError.ExcelErrorValue; }

            string dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }
            object[] args = new object[] { bondId, dateInMySqlFormat };
            // The key is bond id plus normalized date, stored in the BondFind region. Any other
            // user of that region with the same two parts would share the key.
            string cacheKeyParts = bondId + ";" + dateInMySqlFormat;
            CacheRegions cacheRegion = CacheRegions.BondFind;

            object result = CallRestFunction(
                callerName,
                args,
                cacheKeyParts,
                cacheRegion,
                udfField,
                delegate ()
                {
                    // A separate emissions client is created and given the same ConnectionTimeout
                    // as the bond calculator client.
                    Emissions emissions = Libs.Com.Utils.GetInstance().GetRestEmissionsInstance();
                    emissions.ConnectionTimeout = ConnectionTimeout;
                    return PrepareData(emissions.EmissionNonquotDiachronicProps(bondId, dateInMySqlFormat), RequestFields.LIST_FIELDS_EMISSIONS_NONQUOT_DIACHRONIC_PROPS);
                }, // Возвращается  Dictionary из RequestFields.LIST_FIELDS_EMISSIONS_NONQUOT_DIACHRONIC_PROPS
                funcConvert
                );

            if (funcFormat != null)
            {
                funcFormat(result);
            }
            return result;
        }

        #endregion
    }
}
