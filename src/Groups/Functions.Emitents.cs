/*
 * Excel worksheet functions that look up bond issuer details, issuer ratings and financial report
 * figures through REST clients. Each public function passes its own reflected method name, its
 * arguments and a field name to a private helper. The helper first asks
 * GetInFunctionWizardOrNotAuthorizedMessage and returns that text if it is not empty. Otherwise it
 * hands a request delegate, a parameter key and a cache region to CallRestFunction or
 * CallRestPackageFunction. GalnerelRAS chains two lookups: it classifies its code against the
 * three static code lists, resolves the issuer id, then fetches the report value for that date and
 * code. Results are typed as object so that values, message strings and Excel errors can all reach
 * the cell.
 */
using System;
using System.Collections.Generic;
using GalnerelAddIn.Libs;
using GalnerelAddIn.REST;
using ObneRen.Libs.Com;
using ExcelDna.Integration;
using Utils = ObneRen.Libs.Com.Utils;

namespace ObneRen.Groups
{
    public class FunctionsGroupEmitents : Includes.Main
    {
        /// <summary>
        /// Balance-sheet line codes; a code found here makes GalnerelRAS request the "RsbuBalance"
        /// report. GalnerelRAS checks this list first, then profit and loss, then cash flow.
        /// </summary>
        private static readonly List<int> _listRsbuBalanceCodes =
            new List<int>(new int[]
            {
                1110, 1120, 1150, 1210, 1220, 1230, 1240, 1310, 1320, 1340, 1350, 1360, 1410, 1420, 1510, 1520, 1160, 1170, 1180, 1190, 1100, 1430, 1450, 1400, 1530, 1540, 1550, 1500, 1700, 1370, 1300, 1250, 1260, 1200, 1600, 1130, 1140, 1440
            });

        /// <summary>
        /// Profit-and-loss line codes; a code found here selects the "RsbuProfitAndLoss" report.
        /// </summary>
        private static readonly List<int> _listRsbuProfitAndLossCodes =
            new List<int>(new int[]
            {
                2110, 2120, 2100, 2210, 2220, 2200, 2310, 2320, 2330, 2340, 2350, 2300, 2410, 2421, 2430, 2450, 2460, 2400, 2510, 2520, 2500, 2900, 2910, 2130, 2411, 2412, 2530, 2465
            });

        /// <summary>
        /// Cash-flow line codes; a code found here selects the "CashFlow" report.
        /// </summary>
        private static readonly List<int> _listCashFlowCodes =
            new List<int>(new int[]
            {
                4110, 4111, 4112, 4113, 4114, 4115, 4116, 4117, 4118, 4119, 4120, 4121, 4122, 4123, 4124, 4125, 4126, 4127, 4128, 4129, 4100, 
                4210, 4211, 4212, 4213, 4214, 4215, 4216, 4217, 4218, 4219, 4220, 4221, 4222, 4223, 4224, 4225, 4226, 4227, 4228, 4229, 4200, 
                4310, 4311, 4312, 4313, 4314, 4315, 4316, 4317, 4318, 4319, 4320, 4321, 4322, 4323, 4324, 4325, 4326, 4327, 4328, 4329, 4300, 
                4400,
                4450,
                4500, 4490
            });

        /// <summary>
        /// The seven issuer lookups differ only in the response field they pass to
        /// RestGetInfoByEmissionCode. The reflected method name is the callerName given to
        /// CallRestFunction, so renaming a method changes that value.
        /// </summary>
        [ExcelFunction(HelpTopic = "116")]
        public static object GalnerelEmitentTIN([ExcelArgument(Name = "BondID")] string bondId)
        {
            return RestGetInfoByEmissionCode(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, "emitent_inn");
        }

        [ExcelFunction(HelpTopic = "117")]
        public static object GalnerelEmitentPSRN([ExcelArgument(Name = "BondID")] string bondId)
        {
            return RestGetInfoByEmissionCode(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, "ogrn");
        }

        [ExcelFunction(HelpTopic = "118")]
        public static object GalnerelEmitentLEI([ExcelArgument(Name = "BondID")] string bondId)
        {
            return RestGetInfoByEmissionCode(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, "emitent_lei");
        }

        [ExcelFunction(HelpTopic = "119")]
        public static object GalnerelEmitentCountry([ExcelArgument(Name = "BondID")] string bondId)
        {
            return RestGetInfoByEmissionCode(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, "country_name");
        }

        [ExcelFunction(HelpTopic = "120")]
        public static object GalnerelEmitentIndustry([ExcelArgument(Name = "BondID")] string bondId)
        {
            return RestGetInfoByEmissionCode(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, "branch_name");
        }

        [ExcelFunction(HelpTopic = "121")]
        public static object GalnerelEmitentName([ExcelArgument(Name = "BondID")] string bondId)
        {
            return RestGetInfoByEmissionCode(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, "full_name");
        }

        [ExcelFunction(HelpTopic = "122")]
        public static object GalnerelEmitentType([ExcelArgument(Name = "BondID")] string bondId)
        {
            return RestGetInfoByEmissionCode(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, "type_name");
        }

        /// <summary>
        /// Rating and forecast share RestGetIssuerRating and differ only in the field that ends the
        /// request path. A missing RatingScaleID stays null and is passed through unchanged.
        /// </summary>
        [ExcelFunction(HelpTopic = "141")]
        public static object GalnerelIssuerRating([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "RatingAgencyID")] int ratingAgencyId,
            [ExcelArgument(Name = "RatingScaleID", Description = "optional")] string ratingScaleId = null)
        {
            return RestGetIssuerRating(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, ratingAgencyId, ratingScaleId, "scale_point_name");
        }

        [ExcelFunction(HelpTopic = "142")]
        public static object GalnerelIssuerForecast([ExcelArgument(Name = "BondID")] string bondId, [ExcelArgument(Name = "RatingAgencyID")] int ratingAgencyId,
            [ExcelArgument(Name = "RatingScaleID", Description = "optional")] string ratingScaleId = null)
        {
            return RestGetIssuerRating(System.Reflection.MethodBase.GetCurrentMethod().Name, bondId, ratingAgencyId, ratingScaleId, "forecast_name");
        }

        [ExcelFunction(HelpTopic = "80")]
        public static object GalnerelRAS([ExcelArgument(Name = "EmitentID")] string emitentID, [ExcelArgument(Name = "Date")] string date, [ExcelArgument(Name = "Code")]
            string code, [ExcelArgument(Name = "Unit")] int unit = 0)
        {
            // A null or empty result is treated as an unparseable date and returned as #VALUE!
            // before any REST call is made.
            var localDate = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);

            if (string.IsNullOrEmpty(localDate))
            {
                return ExcelError.ExcelErrorValue;
            }

            int reportCode;
            // The integer form only chooses the report type; the original code string is what
            // RestGetFinReportData later uses as the field to read from the response.
            if (!Int32.TryParse(code, out reportCode))
            {
                return ExcelError.ExcelErrorValue;
            }

            string reportType;

            // For example, code "2110" is not in the balance list but is in the profit-and-loss
            // list, so reportType becomes "RsbuProfitAndLoss". A code in none of the lists returns
            // GetNoDataMessage without any REST request.
            if (_listRsbuBalanceCodes.Contains(reportCode))
            {
                reportType = "RsbuBalance";
            }
            else if (_listRsbuProfitAndLossCodes.Contains(reportCode))
            {
                reportType = "RsbuProfitAndLoss";
            }
            else if (_listCashFlowCodes.Contains(reportCode))
            {
                reportType = "CashFlow";
            }
            else
            {
                return GetNoDataMessage();
            }

            // вычисляем id эмитента
            object result = RestGetEmitentId(System.Reflection.MethodBase.GetCurrentMethod().Name, emitentID, ConvertResultToInt);

            // ConvertResultToInt shapes the response, and only an int result continues. Any other
            // object, such as a message or an Excel error, skips the report lookup and is returned
            // unchanged at the end.
            if (result is int emitentId)
            {
                // вычисляем показатели рсбу
                result = RestGetFinReportData(System.Reflection.MethodBase.GetCurrentMethod().Name, emitentId, localDate, code, reportType, ConvertResultToDouble);

                // The report value continues only if it converted to a double; otherwise the
                // message or error object falls through to the final return.
                if (result is double data)
                {
                    // Unit 1 scales to thousands through decimal arithmetic, so 1234567 becomes
                    // 1234.567. Any other unit, including the default 0, returns the raw value.
                    return (unit == 1) ? (double)((decimal)data * 0.001m) : data;
                }
            }

            return result;
        }

        /// <summary>
        /// The field requested from CallRestFunction is the whole emitentID string, while
        /// PrepareData receives the comma-separated parts of that string as its field list.
        /// </summary>
        private static object RestGetEmitentId(string callerName, string emitentID, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            var innerFunc = new Func<Dictionary<string, string>>(() =>
            {
                Emitents instEmitents = Utils.GetInstance().GetRestEmitentsInstance();
                instEmitents.ConnectionTimeout = ConnectionTimeout;
                // Splitting on commas means "12,34" yields the fields "12" and "34".
                return PrepareData(instEmitents.UdfFindByCode(emitentID), new List<string>(emitentID.Split(',')));
            });
            string paramsString = emitentID;

            // The delegate above has only been built here, not run, so no REST client is touched
            // when this message is returned.
            string funcMessageIfOff = GetInFunctionWizardOrNotAuthorizedMessage();
            if (funcMessageIfOff != string.Empty)
            {
                return funcMessageIfOff;
            }

            object res = CallRestFunction(callerName, new object[] { emitentID }, paramsString, CacheRegions.Emitents, emitentID, innerFunc, funcConvert);
            funcFormat?.Invoke(res);

            return res;
        }

        /// <summary>
        /// One request returns every field in LIST_FIELDS_EMITENTS, and udfField picks the one
        /// returned. The parameter key is the bond id alone, so lookups of different fields for the
        /// same bond share that key.
        /// </summary>
        private static object RestGetInfoByEmissionCode(string callerName, string bondId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            // конструируем внутреннюю функцию для кэширования
            var innerFunc = new Func<Dictionary<string, string>>(() =>
            {
                Emitents instEmitents = Utils.GetInstance().GetRestEmitentsInstance();
                instEmitents.ConnectionTimeout = ConnectionTimeout;
                return PrepareData(instEmitents.GetInfoByEmissionCode(bondId), RequestFields.LIST_FIELDS_EMITENTS);
            });

            // A null bond id becomes an empty key, though the whitespace check below rejects it
            // before the key is used.
            string paramsString = bondId ?? "";

            // начало проверок
            string funcMessageIfOff = GetInFunctionWizardOrNotAuthorizedMessage();
            if (funcMessageIfOff != string.Empty)
            {
                return funcMessageIfOff;
            }

            // This check runs after the wizard and authorization check, so in the Function Wizard
            // the user sees that message rather than #VALUE!.
            if (string.IsNullOrWhiteSpace(bondId))
            {
                return ExcelError.ExcelErrorValue;
            }
            // конец проверок


            object res = CallRestFunction(callerName, new object[] { bondId }, paramsString, CacheRegions.Emitents, udfField, innerFunc, funcConvert);
            funcFormat?.Invoke(res);

            return res;
        }

        /// <summary>
        /// Fetches one report for a single date and reads the requested line code from it. Failures
        /// and messages pass through as objects, just as in the other helpers.
        /// </summary>
        private static object RestGetFinReportData(string callerName, int emitentID, string date, string code, string report,
                                                    Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            // конструируем внутреннюю функцию для кэширования
            var innerFunc = new Func<Dictionary<string, string>>(() =>
            {
                FinReports instRas = Utils.GetInstance().GetFinReportsInstance();
                instRas.ConnectionTimeout = ConnectionTimeout;

                GalnerelAddIn.REST.Helpers.Response response;
                switch (report)
                {
                    case "RsbuBalance":
                        // The same date is passed as both period bounds, which limits each request
                        // to one reporting date.
                        response = instRas.RsbuBalance(emitentID, date, date);
                        break;
                    case "RsbuProfitAndLoss":
                        response = instRas.RsbuProfitAndLoss(emitentID, date, date);
                        break;
                    case "CashFlow":
                        response = instRas.CashFlow(emitentID, date, date);
                        break;
                    default:
                        // An unknown report name yields an empty dictionary, which GalnerelRAS
                        // never reaches because it only passes the three names above.
                        return new Dictionary<string, string>();
                }

                // формируем словарь
                return PrepareData(response, null);
            });
            // The key holds the issuer, the date and the report but not the code, so different
            // codes from the same report and date share it, for example "123;<date>;RsbuBalance".
            string paramsString = $"{emitentID};{date};{report}";

            // дополнительные проверки
            string funcMessageIfOff = GetInFunctionWizardOrNotAuthorizedMessage();
            if (funcMessageIfOff != string.Empty)
            {
                return funcMessageIfOff;
            }
            // конец дополнительных проверок

            // вызываем REST функцию
            object res = CallRestFunction(callerName, new object[] { emitentID, date},
                                            paramsString, CacheRegions.FinReports, code, innerFunc, funcConvert);
            funcFormat?.Invoke(res);

            return res;
        }

        /// <summary>
        /// Unlike the other helpers, this one builds no local delegate. It calls a package endpoint
        /// whose path ends in udfField.
        /// </summary>
        private static object RestGetIssuerRating(string callerName, string bondId, int ratingAgencyId, string ratingScaleId, string udfField,
                                                    Func<string, object> funcConvert = null, Action<object> funcFormat = null)
        {
            // начало проверок
            string funcMessageIfOff = GetInFunctionWizardOrNotAuthorizedMessage();
            if (!String.IsNullOrEmpty(funcMessageIfOff))
            {
                return funcMessageIfOff;
            }

            // The agency id must be at least 1, so 0 or a negative number gives #VALUE!.
            if (string.IsNullOrWhiteSpace(bondId) || ratingAgencyId < 1)
            {
                return ExcelError.ExcelErrorValue;
            }
            // конец проверок

            string bondIdTrimmed = bondId.Trim();

            // The trimmed id goes into both the arguments and the key, so " ABC " and "ABC" share
            // one key. A null scale id appears as an empty segment in that key.
            object res = CallRestPackageFunction(callerName, $"emitents/latest_rating_by_bond_code/{udfField}", new object[] { bondIdTrimmed, ratingAgencyId, ratingScaleId },
                                paramsString: $"emitents/latest_rating_by_bond_code/{udfField};{bondIdTrimmed};{ratingAgencyId};{ratingScaleId}",
                                funcConvert: funcConvert, isBigTask: false);

            funcFormat?.Invoke(res);
            return res;
        }
    }
}
