/*
 * Exposes Excel worksheet functions that look up issuer data for a bond or issuer ID and return it
 * to a cell. Each public function picks a remote method path and a field name, hands a deferred
 * call to RunRest, and passes the resulting RestFuncResult to SendResultToExcel. Three helpers
 * check and trim the arguments, build a method path of the form "group/method/field" and a cache
 * key from that path plus the arguments, then call CallRestPackageFunction. GalnerelRAS first
 * sorts a numeric report-line code into one of three static code lists to choose the report path,
 * and can rescale the result to thousands.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GalnerelAddIn.Libs;
using ExcelDna.Integration;

namespace ObneRen.Groups
{
    /// <summary>
    /// Inherits RunRest, SendResultToExcel, CallRestPackageFunction and the other shared helpers
    /// from Includes.Main. Every member here is static, so the class keeps no per-instance state.
    /// </summary>
    public class FunctionsGroupEmitents : Includes.Main
    {
        /// <summary>
        /// The seven issuer-info functions, up to GalnerelEmitentType, differ only in the field
        /// name passed last. This one asks for "emitent_inn", giving the method path
        /// "emitents/get_info_by_emission_code/emitent_inn". The lambda defers the request, so
        /// RunRest decides when it runs.
        /// </summary>
        [ExcelFunction(HelpTopic = "71")]
        public static object GalnerelEmitentTIN([ExcelArgument(Name = "BondID")] string bondId)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsInfoByEmissionCode(MethodBase.GetCurrentMethod()?.Name, bondId, "emitent_inn")));
        }

        [ExcelFunction(HelpTopic = "72")]
        public static object GalnerelEmitentPSRN([ExcelArgument(Name = "BondID")] string bondId)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsInfoByEmissionCode(MethodBase.GetCurrentMethod()?.Name, bondId, "ogrn")));
        }

        [ExcelFunction(HelpTopic = "73")]
        public static object GalnerelEmitentLEI([ExcelArgument(Name = "BondID")] string bondId)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsInfoByEmissionCode(MethodBase.GetCurrentMethod()?.Name, bondId, "emitent_lei")));
        }

        [ExcelFunction(HelpTopic = "74")]
        public static object GalnerelEmitentCountry([ExcelArgument(Name = "BondID")] string bondId)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsInfoByEmissionCode(MethodBase.GetCurrentMethod()?.Name, bondId,
                        "country_name")));
        }

        [ExcelFunction(HelpTopic = "75")]
        public static object GalnerelEmitentIndustry([ExcelArgument(Name = "BondID")] string bondId)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsInfoByEmissionCode(MethodBase.GetCurrentMethod()?.Name, bondId,
                        "branch_name")));
        }

        [ExcelFunction(HelpTopic = "76")]
        public static object GalnerelEmitentName([ExcelArgument(Name = "BondID")] string bondId)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsInfoByEmissionCode(MethodBase.GetCurrentMethod()?.Name, bondId, "name")));
        }

        [ExcelFunction(HelpTopic = "77")]
        public static object GalnerelEmitentType([ExcelArgument(Name = "BondID")] string bondId)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsInfoByEmissionCode(MethodBase.GetCurrentMethod()?.Name, bondId,
                        "type_name")));
        }

        /// <summary>
        /// Rating and forecast share one helper and differ only in the requested field. An omitted
        /// RatingScaleID arrives as null and yields a two-argument request instead of a
        /// three-argument one.
        /// </summary>
        [ExcelFunction(HelpTopic = "78")]
        public static object GalnerelIssuerRating([ExcelArgument(Name = "BondID")]string bondId,
            [ExcelArgument(Name = "RatingAgencyID")]string ratingAgencyId,
            [ExcelArgument(Name = "RatingScaleID", Description = "optional")]string ratingScaleId = null)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsLatestRatingByBondCode(
                        MethodBase.GetCurrentMethod()?.Name,
                        bondId, 
                        ratingAgencyId,
                        ratingScaleId,
                        "scale_point_name")));
        }

        [ExcelFunction(HelpTopic = "79")]
        public static object GalnerelIssuerForecast([ExcelArgument(Name = "BondID")]string bondId,
            [ExcelArgument(Name = "RatingAgencyID")]string ratingAgencyId,
            [ExcelArgument(Name = "RatingScaleID", Description = "optional")]string ratingScaleId = null)
        {
            return SendResultToExcel(
                RunRest(
                    () => PackagedGetEmitentsLatestRatingByBondCode(
                        MethodBase.GetCurrentMethod()?.Name,
                        bondId,
                        ratingAgencyId,
                        ratingScaleId,
                        "forecast_name")));
        }

        /// <summary>
        /// Unit defaults to 0, which returns the value as received. Only 1 triggers the scaling to
        /// thousands further down, and any other number behaves like 0.
        /// </summary>
        [ExcelFunction(HelpTopic = "80")]
        public static object GalnerelRAS([ExcelArgument(Name = "EmitentID")]string emitentID,
            [ExcelArgument(Name = "Date")]string date,
            [ExcelArgument(Name = "Code")]string code,
            [ExcelArgument(Name = "Unit", Description = "optional")]int unit = 0)
        {
            string funcName;
            int codeInt;
            // A code that is not an integer after trimming, such as "11a0", returns #VALUE! before
            // any remote call is made.
            if(!int.TryParse(code.Trim(), out codeInt))
                return ExcelError.ExcelErrorValue;

            // The balance list holds only 1xxx codes, the profit-and-loss list only 2xxx codes and
            // the cash-flow list only 4xxx codes. At most one branch can match, so the order of
            // the checks doesn't change the result. For example, " 1110 " parses to 1110 and
            // selects "rsbu_balance", while 9999 matches nothing and returns the no-data message
            // without sending a request.
            if (_listRsbuBalanceCodes.Contains(codeInt))
                funcName = "rsbu_balance";
            else if (_listRsbuProfitAndLossCodes.Contains(codeInt))
                funcName = "rsbu_profit_and_loss";
            else if (_listCashFlowCodes.Contains(codeInt))
                funcName = "report_cash_flow";
            else
                return GetNoDataMessage();

            // codeInt.ToString() normalises the code, so "01110" and "1110" both end up as field
            // "1110". ConvertResultToDouble is passed to RunRest, so the value can be tested as a
            // double below.
            RestFuncResult retVal = RunRest(
                () => PackagedGetFinReports(MethodBase.GetCurrentMethod()?.Name, emitentID, date, funcName, codeInt.ToString()), 
                ConvertResultToDouble);

            // Scaling applies only to a successful, non-null result; errors and empty results pass
            // through unchanged.
            if (unit == 1 && retVal.Status == ERestFuncStatus.Success && retVal.Value != null)
            {
                // In thousand RUB.
                if (retVal.Value is double val)
                {
                    // The multiplication runs in decimal. For example, 1234567.0 gives exactly
                    // 1234.567 as a decimal, which is then converted to the nearest double.
                    val = (double)((decimal)val * 0.001m);
                    // The pattern variable holds its own copy of the value, so the scaled number
                    // must be written back to retVal.Value to reach Excel.
                    retVal.Value = val;
                }
            }

            return SendResultToExcel(retVal);
        }
        #region Internal calls

        /// <summary>
        /// This helper is internal, unlike the other two, so other code in the assembly can call
        /// it. For bondId " X1 " and field "name", the request goes to
        /// "emitents/get_info_by_emission_code/name" with parameter "X1" and cache key
        /// "emitents/get_info_by_emission_code/name;X1".
        /// </summary>
        internal static RestFuncResult PackagedGetEmitentsInfoByEmissionCode(string callerName, string bondId, string udfField)
        {
            // A null, empty or whitespace-only ID returns RestFuncResult.Error without building a
            // request.
            if (string.IsNullOrWhiteSpace(bondId))
                return RestFuncResult.Error;

            string bondIdTrimmed = bondId.Trim();
            object[] parameters = { bondIdTrimmed };
            string methodFullName = "emitents/get_info_by_emission_code/" + udfField;
            string cacheKey = methodFullName + ";" + bondIdTrimmed;
            return CallRestPackageFunction(callerName, methodFullName, parameters, cacheKey);
        }

        private static RestFuncResult PackagedGetEmitentsLatestRatingByBondCode(string callerName, string bondId, string ratingAgencyId, string ratingScaleId, string udfField)
        {
            // Both the bond ID and the agency ID are required; the scale is optional.
            if (string.IsNullOrWhiteSpace(bondId) || string.IsNullOrWhiteSpace(ratingAgencyId))
                return RestFuncResult.Error;

            string bondIdTrimmed = bondId.Trim();
            string ratingAgencyIdTrimmed = ratingAgencyId.Trim();
            object[] parameters;
            string methodFullName = "emitents/latest_rating_by_bond_code/" + udfField;
            string cacheKey;

            // A blank scale counts as absent. Null, "" and "  " therefore all produce the same
            // two-part parameters and cache key, which stay separate from any request that
            // includes a scale.
            if (string.IsNullOrWhiteSpace(ratingScaleId))
            {
                parameters = new object[] { bondIdTrimmed, ratingAgencyIdTrimmed };
                cacheKey = methodFullName + ";" + bondIdTrimmed + ";" + ratingAgencyIdTrimmed;
            }
            else
            {
                string ratingScaleIdTrimmed = ratingScaleId.Trim();
                parameters = new object[] { bondIdTrimmed, ratingAgencyIdTrimmed, ratingScaleIdTrimmed };
                cacheKey = methodFullName + ";" + bondIdTrimmed + ";" + ratingAgencyIdTrimmed + ";" + ratingScaleIdTrimmed;
            }
            
            return CallRestPackageFunction(callerName, methodFullName, parameters, cacheKey);
        }

        /// <summary>
        /// Here funcName carries the report type and udfField carries the report-line code from
        /// GalnerelRAS, giving paths such as "fin_reports/rsbu_balance/1110".
        /// </summary>
        private static RestFuncResult PackagedGetFinReports(string callerName, string emitentId, string date, string funcName, string udfField)
        {
            // A missing issuer ID, a missing date, or a date string that Utils.TryParseAsDateTime
            // rejects returns RestFuncResult.Error.
            if (string.IsNullOrWhiteSpace(emitentId) || string.IsNullOrWhiteSpace(date) || !Utils.TryParseAsDateTime(date.Trim(), out var dateTime))
                return RestFuncResult.Error;

            // Reformatting the parsed date as yyyy-MM-dd means differently written inputs for the
            // same day send the same date parameter and share a cache key.
            Utils.TryDateFormat(dateTime, "yyyy-MM-dd", out var dateString);
            string emitentIdTrimmed = emitentId.Trim();
            object[] parameters = { emitentIdTrimmed, dateString };
            string methodFullName = "fin_reports/" + funcName + "/" + udfField;
            string cacheKey = methodFullName + ";" + emitentId + ";" + dateString;
            return CallRestPackageFunction(callerName, methodFullName, parameters, cacheKey);
        }

        #endregion

        // Коды статей бухгалтерского баланса принадлежат Приказу Минфина России от 22.07.2003 N 67н "О формах бухгалтерской отчетности организаций"
        private static readonly List<int> _listRsbuBalanceCodes = new List<int>()
        {
            1110, 1120, 1150, 1210, 1220, 1230, 1240, 1310, 1320, 1340, 1350, 1360, 1410,
            1420, 1510, 1520, 1160, 1170, 1180, 1190, 1100, 1430, 1450, 1400, 1530, 1540,
            1550, 1500, 1700, 1370, 1300, 1250, 1260, 1200, 1600, 1130, 1140, 1440
        };

        // Коды статей отчёта о финансовых результатах принадлежат Приказу Минфина России от 2 июля 2010 г. № 66н "О формах бухгалтерской отчетности организаций"
        private static readonly List<int> _listRsbuProfitAndLossCodes = new List<int>()
        {
            2110, 2120, 2100, 2210, 2220, 2200, 2310, 2320, 2330, 2340, 2350, 2300, 2410,
            2421, 2430, 2450, 2460, 2400, 2510, 2520, 2500, 2900, 2910, 2130, 2411, 2412,
            2530, 2465
        };

        // Коды из таблицы отчёт о движении денежных средств Росстата
        // https://rosstat.gov.ru/storage/mediabank/forma_4.xlsx
        private static readonly List<int> _listCashFlowCodes = new List<int>()
        {
            4110, 4111, 4112, 4113, 4114, 4115, 4116, 4117, 4118, 4119, 4120, 4121, 4122,
            4123, 4124, 4125, 4126, 4127, 4128, 4129, 4100, 4210, 4211, 4212, 4213, 4214,
            4215, 4216, 4217, 4218, 4219, 4220, 4221, 4222, 4223, 4224, 4225, 4226, 4227,
            4228, 4229, 4200, 4310, 4311, 4312, 4313, 4314, 4315, 4316, 4317, 4318, 4319,
            4320, 4321, 4322, 4323, 4324, 4325, 4326, 4327, 4328, 4329, 4300, 4400, 4450,
            4500, 4490
        };
    }
}
