/*
 * Exposes bond reference data and price data as Excel worksheet functions through Excel-DNA, each
 * fetching data for a bond ID from a REST service. Most functions hand a field name, an optional
 * converter and an optional cell formatter to RestGetUdfBondPropsCurrent. That helper checks
 * authorization and the ID, builds a cache key and calls the inherited CallRestPackageFunction.
 * GalnerelBondLastPriceDate goes through RestGetTsqLastMeasures, which also resolves a trading
 * floor and a price type, while GalnerelGSpread chains two emission lookups through
 * CallRestFunction. Flag-like fields pass through GetYesOrNo, which turns integer codes into
 * translated yes or no text.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using GalnerelAddIn.REST.Responses;
using ObneRen.Groups.Includes;
using ExcelDna.Integration;

namespace ObneRen.Groups
{
    /// <summary>
    /// Every public method is a static worksheet function whose Excel name is the method name; that
    /// same name is read back through reflection and passed on as callerName, so renaming a method
    /// changes both what users type and what the helpers receive.
    /// </summary>
    public class FunctionsGroupBonds : Main
    {
        /// <summary>
        /// HelpTopic links the function to its help entry; the field name passed in the body is the
        /// service property, and it does not always match the function name, here or in later
        /// functions.
        /// </summary>
        [ExcelFunction(HelpTopic = "1")]
        public static object GalnerelMaturityDate([ExcelArgument(Name = "BondID")]string bondId)
        {
            // A date field: ConvertResultToDateTime converts the service text and
            // FormatCellAsDateTime is then called with that result; false is passed for
            // resultCanBeNull, as in nearly every call here.
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMaturityDate", ConvertResultToDateTime, FormatCellAsDateTime, false);
        }

        [ExcelFunction(HelpTopic = "2")]
        public static object GalnerelCallDate([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCallDate", ConvertResultToDateTime, FormatCellAsDateTime, false);
        }

        [ExcelFunction(HelpTopic = "3")]
        public static object GalnerelPutDate([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPutDate", ConvertResultToDateTime, FormatCellAsDateTime, false);
        }

        [ExcelFunction(HelpTopic = "4")]
        public static object GalnerelCurrentCouponRate([ExcelArgument(Name = "BondID")]string bondId)
        {
            // The property sent to the service is spelled "Cupon", unlike the function name;
            // changing the string would request a different path and cache key.
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCurrentCuponRate", ConvertResultToDouble, null, false);
        }

        [ExcelFunction(HelpTopic = "17")]
        public static object GalnerelNominal([ExcelArgument(Name = "BondID")]string bondId)
        {
            // The function reads the "GalnerelNominalNew" property, so the function name and the
            // service field differ.
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelNominalNew", ConvertResultToDouble, null, false);
        }

        [ExcelFunction(HelpTopic = "19")]
        public static object GalnerelAmount([ExcelArgument(Name = "BondID")]string bondId)
        {
            // Converted to double and formatted as an integer number; this is the only property
            // fetch here that pairs ConvertResultToDouble with FormatCellAsIntNumeric.
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPlacedVolumeNew", ConvertResultToDouble, FormatCellAsIntNumeric, false);
        }

        [ExcelFunction(HelpTopic = "20")]
        public static object GalnerelOutstandingFaceValueAmount([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelOutstandingFaceValueAmount", ConvertResultToDouble, null, false);
        }

        [ExcelFunction(HelpTopic = "31")]
        public static object GalnerelCurrency([ExcelArgument(Name = "BondID")]string bondId)
        {
            // With no converter and no formatter, the value reaches the cell as
            // CallRestPackageFunction returns it, which is the pattern for text fields such as
            // currency, names and ratings.
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCurrency", null, null, false);
        }

        [ExcelFunction(HelpTopic = "32")]
        public static object GalnerelPaymentsNumber([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPaymentsNumber", ConvertResultToDouble, null, false);
        }

        [ExcelFunction(HelpTopic = "61")]
        public static object GalnerelBondName([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelBondName", null, null, false);
        }

        [ExcelFunction(HelpTopic = "84")]
        public static object GalnerelPlacementDate([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelDateOfPlacing", ConvertResultToDateTime, FormatCellAsDateTime, false);
        }

        [ExcelFunction(HelpTopic = "85")]
        public static object GalnerelIssueRatingsACRA([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIssueRatingsACRA", null, null, false);
        }
        
        [ExcelFunction(HelpTopic = "86")]
        public static object GalnerelIssueRatingsExpertRA([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIssueRatingsExpertRA", null, null, false);
        }

        [ExcelFunction(HelpTopic = "94")]
        public static object GalnerelMinimumSettlementAmount([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMinimumTradeableUnit", ConvertResultToDouble, null, false);
        }

        [ExcelFunction(HelpTopic = "95")]
        public static object GalnerelIntegralMultiple([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIntegralMultiple", null, null, false);
        }

        [ExcelFunction(HelpTopic = "96")]
        public static object GalnerelLiquidity([ExcelArgument(Name = "BondID")]string bondId)
        {
            // No converter is given, so the index arrives unconverted and is parsed below.
            var result = RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelLiqIndex", null, null, false);

            if (result != null) {
                double liqindex;
                // The service sends the number with a decimal point, so it is parsed with the
                // invariant culture; if it fails, the raw service value is returned unchanged.
                if (double.TryParse(result.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out liqindex))
                {
                    // The index is scaled by ten and rounded with Math.Round's default
                    // round-half-to-even rule, so "0.47" gives 5 and "0.25" gives 2.
                    return Math.Round(liqindex*10);
                }
            }

            // A null result, or one that does not parse as a number, such as an authorization
            // message or an Excel error, is passed through untouched.
            return result;
        }

        [ExcelFunction(HelpTopic = "97")]
        public static object GalnerelIndexedFaceValue([ExcelArgument(Name = "BondID")]string bondId)
        {
            // This is the only call in this class with resultCanBeNull set to true; a null that
            // comes back is mapped to the "no" text by GetYesOrNo.
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelIndexationType", null, null, true));
        }

        [ExcelFunction(HelpTopic = "98")]
        public static object GalnerelGreenBonds([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelGreenBonds", null, null, false));
        }

        [ExcelFunction(HelpTopic = "99")]
        public static object GalnerelSukukBonds([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelSukukBond", null, null, false));
        }

        [ExcelFunction(HelpTopic = "100")]
        public static object GalnerelDayCountFraction([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelEmissionCuponBasisTitle", null, null, false);
        }

        [ExcelFunction(HelpTopic = "101")]
        public static object GalnerelCbrfLombard([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCbrfLombard", null, null, false));
        }

        [ExcelFunction(HelpTopic = "102")]
        public static object GalnerelCouponPeriod([ExcelArgument(Name = "BondID")]string bondId)
        {
            // Coupon period has no converter but is still handed to FormatCellAsIntNumeric, which
            // receives whatever object the fetch returned.
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCuponPeriod", null, FormatCellAsIntNumeric, false);
        }

        [ExcelFunction(HelpTopic = "103")]
        public static object GalnerelForeignBonds([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelForeignBond", null, null, false));
        }

        [ExcelFunction(HelpTopic = "104")]
        public static object GalnerelSecuritization([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelSecuritisation", null, null, false));
        }

        [ExcelFunction(HelpTopic = "105")]
        public static object GalnerelAmortizedBonds([ExcelArgument(Name = "BondID")]string bondId)
        {
            // Amortized bonds reads the bond type code; only a value that parses as the integer 1
            // yields "yes".
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelBondType", null, null, false));
        }

        [ExcelFunction(HelpTopic = "106")]
        public static object GalnerelStructuredNote([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelStructuredNote", null, null, false));
        }

        [ExcelFunction(HelpTopic = "107")]
        public static object GalnerelSubordinatedDebt([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelSubordinatedDebt", null, null, false));
        }

        [ExcelFunction(HelpTopic = "108")]
        public static object GalnerelPrivateIssue([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPrivateIssue", null, null, false));
        }

        [ExcelFunction(HelpTopic = "109")]
        public static object GalnerelPerpetual([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelPerpetual", null, null, false));
        }

        [ExcelFunction(HelpTopic = "110")]
        public static object GalnerelMortgageBonds([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMortgageBonds", null, null, false));
        }

        [ExcelFunction(HelpTopic = "111")]
        public static object GalnerelInternationalBonds([ExcelArgument(Name = "BondID")]string bondId)
        {
            // The kind ID is compared with 2 instead of the default 1, so a kind of 2 gives "yes",
            // any other integer gives "no" and non-integer text is returned as is.
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelKindId", null, null, false), 2);
        }

        [ExcelFunction(HelpTopic = "112")]
        public static object GalnerelFloatingRate([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelFloatingRate", null, null, false));
        }

        [ExcelFunction(HelpTopic = "113")]
        public static object GalnerelCFI([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCFICode", null, null, false);
        }

        [ExcelFunction(HelpTopic = "114")]
        public static object GalnerelRegistrationDate([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelRegistrationDate", ConvertResultToDateTime, FormatCellAsDateTime, false);
        }

        [ExcelFunction(HelpTopic = "124")]
        public static object GalnerelConvertable([ExcelArgument(Name = "BondID")]string bondId)
        {
            return GetYesOrNo(RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelConvertable", null, null, false));
        }

        [ExcelFunction(HelpTopic = "125")]
        public static object GalnerelStatusName([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelStatusName", null, null, false);
        }

        [ExcelFunction(HelpTopic = "126")]
        public static object GalnerelCouponDescription([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelCouponDescription", null, null, false);
        }

        [ExcelFunction(HelpTopic = "127")]
        public static object GalnerelReferenceRate([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelReferenceRate", null, null, false);
        }

        [ExcelFunction(HelpTopic = "128")]
        public static object GalnerelMargin([ExcelArgument(Name = "BondID")]string bondId)
        {
            // The margin is converted to double first; the parse below only checks that it is
            // numeric after swapping points for commas under the current culture.
            var result = RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelMargin", ConvertResultToDouble, null, false);

            if (result != null)
            {
                double margin;
                if (double.TryParse(result.ToString().Replace(".", ","), out margin))
                {
                    // The percent sign is appended to the fetched result, not to the parsed
                    // margin, and String.Format renders it with the current culture, so a margin
                    // of 1.25 appears as "1.25%" where the decimal separator is a point.
                    return String.Format("{0}%", result);
                }
            }

            // Non-numeric results, including authorization messages and Excel errors, reach the
            // cell unchanged, as does null.
            return result;
        }

        [ExcelFunction(HelpTopic = "129")]
        public static object GalnerelVariableRateType([ExcelArgument(Name = "BondID")]string bondId)
        {
            return RestGetUdfBondPropsCurrent(MethodBase.GetCurrentMethod().Name, bondId, "GalnerelVariableRateType", null, null, false);
        }
        
        [ExcelFunction(HelpTopic = "135")]
        public static object GalnerelBondLastPriceDate(
            [ExcelArgument(Name = "BondID")]string bondId,
            [ExcelArgument(Name = "TradingFloorId", Description = "optional")]int tradingFloorId = DEFAULT_TRADING_FLOOR_ID,
            [ExcelArgument(Name = "PriceType", Description = "optional")]string priceType = "")
        {
            // Reads the date of the freshest value from the last-measures service;
            // RestGetTsqLastMeasures resolves the trading floor and the price type, so any floor
            // below 1 becomes DEFAULT_TRADING_FLOOR_ID and an empty price type means the
            // indicative price.
            return RestGetTsqLastMeasures(MethodBase.GetCurrentMethod().Name, bondId, tradingFloorId, priceType, "freshest_value_date", ConvertResultToDateTime, FormatCellAsDateTime, false);
        }

        [ExcelFunction(HelpTopic = "143")]
        public static object GalnerelGSpread(
            [ExcelArgument(Name = "BondID")]string bondId,
            [ExcelArgument(Name = "Date")]string date,
            [ExcelArgument(Name = "TradingFloorId", Description = "optional")]int tradingFloorId = DEFAULT_TRADING_FLOOR_ID)
        {
            // The date is checked before anything else, even before the authorization check inside
            // the helpers, so an unparseable date gives #VALUE! at once.
            var dateMysql = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateMysql))
            {
                return ExcelError.ExcelErrorValue;
            }

            var callerName = MethodBase.GetCurrentMethod().Name;
            // First step: the bond ID is resolved to an emission ID; anything that is not an int,
            // such as a message or an error object, skips the second step.
            var idResult = RestGetEmissionId(callerName, bondId, "emission_id", ConvertResultToInt);
            if (idResult is int)
            {
                var emissionId = (int)idResult;
                // Second step: quotes for that emission on one day are requested, asking for the
                // "g_spread" and "t_spread" fields; only a double result is returned as a number.
                idResult = RestGetEmissionTsquotesByPeriod(callerName, emissionId, dateMysql, tradingFloorId, "g_spread|t_spread", ConvertResultToDouble);
                if (idResult is double)
                {
                    return (double)idResult;
                }
            }

            // Holds the non-matching result of whichever step stopped the chain, so a failed first
            // or second step shows its own value in the cell.
            return idResult;
        }

        /// <summary>
        /// Looks up one field of an emission by bond ID through CallRestFunction in the Emissions
        /// cache region. The cache key is the untrimmed bond ID alone. The delegate builds a REST
        /// emissions client, sets its timeout and reduces the EmissionFind response to the
        /// requested field with PrepareData.
        /// </summary>
        private static object RestGetEmissionId(string callerName, string bondId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            // An empty string means the call may proceed; any other text is returned as the cell
            // value, so the emission helpers stop before touching the service.
            var notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != String.Empty)
                return notAuthorizedMessage;

            var param = new object[] { bondId };
            var cacheKey = bondId;
            var resultObject = CallRestFunction(callerName, param, cacheKey, CacheRegions.Emissions, udfField, () => {
                var instance = Libs.Com.Utils.GetInstance().GetRestEmissionsInstance();
                instance.ConnectionTimeout = ConnectionTimeout;
                var getRestResult = instance.EmissionFind(bondId);
                return  PrepareData(getRestResult, new System.Collections.Generic.List<string>() { udfField });
            }, funcConvert);
            if (funcFormat != null)
            {
                funcFormat(resultObject);
            }
            return resultObject;
        }

        /// <summary>
        /// Fetches quotes for an emission on a single date and trading floor; the pipe-separated
        /// field string is split so that PrepareData receives every name, for example
        /// "g_spread|t_spread" becomes two fields.
        /// </summary>
        private static object RestGetEmissionTsquotesByPeriod(string callerName, int emissionId, string date, int tradingFloorId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            var notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != String.Empty)
                return notAuthorizedMessage;

            var param = new object[] { emissionId, date, tradingFloorId };
            // The key joins emission, date and floor with semicolons, as
            // "<emission>;<date>;<floor>", sharing the Emissions region with the plain bond-ID
            // keys of RestGetEmissionId.
            var cacheKey = string.Format("{0};{1};{2}", emissionId, date, tradingFloorId);
            var resultObject = CallRestFunction(callerName, param, cacheKey, CacheRegions.Emissions, udfField, () => {
                var instance = Libs.Com.Utils.GetInstance().GetRestEmissionsInstance();
                instance.ConnectionTimeout = ConnectionTimeout;
                // The same date is passed as both the start and the end of the period, so only
                // that day is requested.
                var getRestResult = instance.EmissionTsQuotesByPeriod(date, date, emissionId, tradingFloorId);
                return  PrepareData(getRestResult, new System.Collections.Generic.List<string>(udfField.Split('|')));
            }, funcConvert);
            if (funcFormat != null)
            {
                funcFormat(resultObject);
            }
            return resultObject;
        }

        /// <summary>
        /// Shared path for the bond property functions. It returns the authorization text when
        /// there is one and rejects a null, empty or whitespace-only ID with #VALUE!. Otherwise it
        /// trims the ID and asks CallRestPackageFunction for the package path built from the field
        /// name.
        /// </summary>
        private static object RestGetUdfBondPropsCurrent(
            string callerName, string bondId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null,
            bool resultCanBeNull = false)
        {
            // The authorization check comes first, so its message wins over an invalid ID.
            var notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != String.Empty)
                return notAuthorizedMessage;

            if (string.IsNullOrWhiteSpace(bondId))
            {
                return ExcelError.ExcelErrorValue;
            }

            var bondIdTrim = bondId.Trim();
            var param = new object[] { bondIdTrim };
            // The key is the service path plus the trimmed ID; ID " ABC " and field
            // "GalnerelCurrency" give "bondcalc/udf_bond_props_current/GalnerelCurrency;ABC", so
            // IDs that differ only in outer spaces share one entry.
            var cacheKey = "bondcalc/udf_bond_props_current/" + udfField + ";" + bondIdTrim;
            var resultObject = CallRestPackageFunction(callerName, "bondcalc/udf_bond_props_current/" + udfField, param, cacheKey, funcConvert, resultCanBeNull);
            // The formatter runs on whatever came back, including messages and errors, and its
            // return is ignored; the object handed to the cell is the fetched one.
            if (funcFormat != null)
            {
                funcFormat(resultObject);
            }
            return resultObject;
        }

        /// <summary>
        /// Shared path for last-measure queries. After the same authorization and ID checks, it
        /// normalizes the trading floor and answers the redemption floor with a no-data message. It
        /// then resolves the price type to a number before calling CallRestPackageFunction.
        /// </summary>
        private static object RestGetTsqLastMeasures(
            string callerName, string bondId, int tradingFloorId, string priceType, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null,
            bool resultCanBeNull = false)
        {
            var notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != String.Empty)
                return notAuthorizedMessage;

            if (string.IsNullOrWhiteSpace(bondId))
            {
                return ExcelError.ExcelErrorValue;
            }

            // Zero or negative floors are replaced by DEFAULT_TRADING_FLOOR_ID, and that replaced
            // value is what goes into the request and the cache key.
            if (tradingFloorId < 1)
            {
                tradingFloorId = DEFAULT_TRADING_FLOOR_ID;
            }

            const int redemptionFloorId = 593;

            // Requests for the redemption floor never reach the service; the no-data message is
            // returned instead.
            if (tradingFloorId == redemptionFloorId)
            {
                return GetNoDataMessage();
            }

            int pricetypeNum;
            // A numeric price type is used directly without checking it against
            // TsqLastMeasuresPriceTypes, and int.TryParse accepts outer spaces, so " 3 " becomes
            // 3.
            if (!int.TryParse(priceType, out pricetypeNum))
            {
                // Null or empty means the indicative price; a string of only spaces is not empty,
                // trims to "" in the switch below and yields #VALUE!.
                if (string.IsNullOrEmpty(priceType))
                {
                    pricetypeNum = (int)TsqLastMeasuresPriceTypes.Indicative;
                }
                else
                {
                    // Names are matched after trimming and lowercasing, so "Bid" and " ASK " both
                    // work; "bid" and "ask" map to the buy and offer prices.
                    switch (priceType.Trim().ToLower())
                    {
                        case "bid":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.BuyPrice;
                            break;
                        case "ask":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.OfferPrice;
                            break;
                        case "open":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.OpenPrice;
                            break;
                        case "close":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.ClosePrice;
                            break;
                        case "indicative":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.Indicative;
                            break;
                        case "last":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.LastPrice;
                            break;
                        case "min":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.MinPrice;
                            break;
                        case "max":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.MaxPrice;
                            break;
                        case "average":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.AveragePrice;
                            break;
                        case "market":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.MarketPrice;
                            break;
                        case "admitted":
                            pricetypeNum = (int)TsqLastMeasuresPriceTypes.AdmittedQuote;
                            break;
                        default:
                            {
                                // Any unrecognized name is rejected with #VALUE! before a request
                                // or cache lookup happens.
                                return ExcelError.ExcelErrorValue;
                            }
                    }
                }
            }

            var bondIdTrim = bondId.Trim();
            var param = new object[] { bondIdTrim, tradingFloorId, pricetypeNum };
            // The key includes the field, the trimmed ID, the resolved floor and the numeric price
            // type, so "bid" and the equal numeric code share one cache entry.
            var cacheKey = string.Format("bondcalc/tsq_last_measures/{0};{1};{2};{3}", udfField, bondIdTrim, tradingFloorId, pricetypeNum);
            var resultObject = CallRestPackageFunction(callerName, "bondcalc/tsq_last_measures/" + udfField, param, cacheKey, funcConvert, resultCanBeNull);
            if (funcFormat != null)
            {
                funcFormat(resultObject);
            }
            return resultObject;
        }

        /// <summary>
        /// Maps a flag result to translated text. Null gives "result_no". A value that parses as an
        /// integer gives "result_yes" only when it equals valueOfYes, and "result_no" otherwise.
        /// Anything non-integer, such as an error or a message, is returned unchanged. For example,
        /// "1" gives yes, while "0" or "3" give no.
        /// </summary>
        private static object GetYesOrNo(object sourceResult, int valueOfYes = 1)
        {
            if (sourceResult == null)
                return I18NDictionary.GetTranslation("result_no");

            int resultNum;
            if (int.TryParse(sourceResult.ToString(), out resultNum))
            {
                if (resultNum != valueOfYes)
                {
                    return I18NDictionary.GetTranslation("result_no");
                }
                
                return I18NDictionary.GetTranslation("result_yes");
            }

            return sourceResult;
        }
    }
}
