/*
 * Exposes GalnerelRAS, an Excel function that returns one line of an issuer's financial statement
 * for a date. The function validates the date and the line code first. It then picks the report
 * from three fixed code lists, resolves the issuer code to a numeric id with RestGetEmitentId, and
 * reads the line with RestGetFinReportData. It can also scale the value to thousands. Both REST
 * helpers check authorization and pass CallRestFunction a lambda that calls the Emitents or
 * FinReports REST client.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Com;
using GalnerelAddIn.Libs;
using ObneRen.Properties;
using System.Reflection;
using GalnerelAddIn.REST.Settings;
using System.Linq;

namespace ObneRen
{
    namespace Groups
    {
        public class FinReports : Main
        {
            #region VARS

            /// <summary>
            /// Line codes that GalnerelRAS sends to the balance sheet request. The three lists are
            /// disjoint (1xxx, 2xxx and 4xxx codes), so a code selects at most one report.
            /// </summary>
            private static readonly List<int> _listRsbuBalanceCodes = new List<int>
            {
                1110,
                1120,
                1150,
                1210,
                1220,
                1230,
                1240,
                1310,
                1320,
                1340,
                1350,
                1360,
                1410,
                1420,
                1510,
                1520,
                1160,
                1170,
                1180,
                1190,
                1100,
                1430,
                1450,
                1400,
                1530,
                1540,
                1550,
                1500,
                1700,
                1370,
                1300,
                1250,
                1260,
                1200,
                1600,
                1130,
                1140, 
                1440
            };

            /// <summary>
            /// Line codes routed to the profit and loss request.
            /// </summary>
            private static readonly List<int> _listRsbuProfitAndLossCodes = new List<int>
            {
                2110,
                2120,
                2100,
                2210,
                2220,
                2200,
                2310,
                2320,
                2330,
                2340,
                2350,
                2300,
                2410,
                2421,
                2430,
                2450,
                2460,
                2400,
                2510,
                2520,
                2500,
                2900,
                2910,
                2130,
                2411,
                2412,
                2530,
                2465
            };

            /// <summary>
            /// Line codes routed to the cash flow request.
            /// </summary>
            private static readonly List<int> _listCashFlowCodes = new List<int>
            {
                4110,
                4111,
                4112,
                4113,
                4114,
                4115,
                4116,
                4117,
                4118,
                4119,
                4120,
                4121,
                4122,
                4123,
                4124,
                4125,
                4126,
                4127,
                4128,
                4129,
                4100,
                4210,
                4211,
                4212,
                4213,
                4214,
                4215,
                4216,
                4217,
                4218,
                4219,
                4220,
                4221,
                4222,
                4223,
                4224,
                4225,
                4226,
                4227,
                4228,
                4229,
                4200,
                4310,
                4311,
                4312,
                4313,
                4314,
                4315,
                4316,
                4317,
                4318,
                4319,
                4320,
                4321,
                4322,
                4323,
                4324,
                4325,
                4326,
                4327,
                4328,
                4329,
                4300,
                4400,
                4450,
                4500,
                4490
            };

            #endregion

            #region EXCEL_FUNCTIONS

            [ExcelFunction(HelpTopic = "80")]
            public static object GalnerelRAS(
                [ExcelArgument(Name = "EmitentID")] string emitentID,
                [ExcelArgument(Name = "Date")] string date,
                [ExcelArgument(Name = "Code")] string code,
                [ExcelArgument(Name = "Unit")] int unit = 0)
            {
                // The date is checked before anything else, so a bad date gives #VALUE without any
                // lookup or authorization check.
                string _date = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
                if (string.IsNullOrEmpty(_date))
                {
                    return ExcelError.ExcelErrorValue;
                }


                int _code;
                // The code must parse as an integer. A negative value such as "-1110" parses, but
                // it matches no list and ends in the no-data message.
                if (!int.TryParse(code, out _code))
                {
                    return ExcelError.ExcelErrorValue;
                }

                string report;


                // The report name chosen here decides which REST method RestGetFinReportData
                // calls. A code found in no list returns the no-data message before any request is
                // made.
                if (_listRsbuBalanceCodes.Contains(_code))
                {
                    report = "RsbuBalance";
                }
                else if (_listRsbuProfitAndLossCodes.Contains(_code))
                {
                    report = "RsbuProfitAndLoss";
                }
                else if (_listCashFlowCodes.Contains(_code))
                {
                    report = "CashFlow";
                }
                else
                {
                    return GetNoDataMessage();
                }


                // The issuer text is turned into a numeric id through the Emitents service, and
                // ConvertResultToInt is expected to yield an int on success.
                object resultEmitentId = RestGetEmitentId(
                    MethodInfo.GetCurrentMethod().Name,
                    emitentID,
                    ConvertResultToInt);

                // Any non-int result, such as the authorization message, is returned to the cell
                // unchanged, and the report is not requested.
                if (resultEmitentId is int)
                {
                    int emitentId = (int)resultEmitentId;

                    // The parsed code is used as the field name, so text such as "01110" looks up
                    // the field "1110".
                    object resultValue = RestGetFinReportData(MethodInfo.GetCurrentMethod().Name, emitentId, _date, _code.ToString(), report, ConvertResultToDouble);

                    if (resultValue is double)
                    {
                        //преобразуем результат в тыс.руб.
                        double doubleValue = (double)resultValue;

                        // Only unit 1 scales the value. For example, 1234567 becomes 1234.567; any
                        // other unit returns the value as received.
                        if (unit == 1)
                        {
                            doubleValue = (double)((decimal)doubleValue / 1000);
                        }

                        return doubleValue;
                    }

                    return resultValue;
                }

                return resultEmitentId;
            }

            #endregion

            #region REST_FUNCTIONS

            /// <summary>    
            /// Запросить id эмитента по коду 
            /// </summary>
            /// <param name="callerName">имя вызывающего метода</param>
            /// <param name="emitentID">код эмитента</param>
            /// <param name="funcConvert">функция конвертация данных</param>
            /// <param name="funcFormat">выделение запроса и статуса цветом</param>
            /// <returns>id эмитента</returns>
            private static object RestGetEmitentId(string callerName,
                string emitentID,
                Func<string, object> funcConvert = null,
                Action<object> funcFormat = null)
            {
                // The authorization check lives here rather than in GalnerelRAS, so it runs only
                // after the date and the code have passed validation.
                string errorMessage = GetInFunctionWizardOrNotAuthorizedMessage();

                if (errorMessage != string.Empty)
                {
                    return errorMessage;
                }

                var parameters = new object[] { emitentID };
                string key = emitentID;

                CacheRegions cacheRegion = CacheRegions.Emitents;

                // The issuer code is passed as the field name as well, so the result is the value
                // the response stores under that same code.
                object result = CallRestFunction(
                    callerName,
                     parameters,
                     key,
                     cacheRegion,
                     emitentID,

                  () =>
                  {
                      GalnerelAddIn.REST.Emitents rest = ObneRen.Libs.Com.Utils.GetInstance().GetRestEmitentsInstance();
                      rest.ConnectionTimeout = ConnectionTimeout;
                      // The field list comes from splitting the issuer code on commas, so a single
                      // code such as "123" asks only for the field "123".
                      return PrepareData(rest.UdfFindByCode(emitentID), emitentID.Split(',').ToList());
                  },
                 funcConvert
               );

                if (funcFormat != null)
                {
                    funcFormat(result);
                }

                return result;
            }

            private static object RestGetFinReportData(
                string callerName,
                int emitentID,
                string date,
                string code,
                string report,
                Func<string, object> funcConvert = null,
                Action<object> funcFormat = null)
            {
                string errorMessage = GetInFunctionWizardOrNotAuthorizedMessage();

                if (errorMessage != string.Empty)
                {
                    return errorMessage;
                }

                object[] parameters = { emitentID, date };
                // The key holds the issuer id, the date and the report name but not the line code.
                // Different codes of one report share a key and differ only by the field (code)
                // read from the record.
                string key = string.Format("{0};{1};{2}", emitentID, date, report);

                CacheRegions cacheRegion = CacheRegions.FinReports;

                object result = CallRestFunction(
                    callerName,
                     parameters,
                     key,
                     cacheRegion,
                     code,

               () =>
               {
                   GalnerelAddIn.REST.FinReports rest = ObneRen.Libs.Com.Utils.GetInstance().GetFinReportsInstance();
                   rest.ConnectionTimeout = ConnectionTimeout;

                   switch (report)
                   {
                       case "RsbuBalance":
                           // The same date is sent as both ends of the range, so a single
                           // reporting date is requested.
                           return PrepareData(rest.RsbuBalance(emitentID, date, date));
                       case "RsbuProfitAndLoss":
                           return PrepareData(rest.RsbuProfitAndLoss(emitentID, date, date));
                       case "CashFlow":
                           return PrepareData(rest.CashFlow(emitentID, date, date));
                       // This case cannot be reached from GalnerelRAS, which only passes the three
                       // names above; an unknown name gives an empty record.
                       default:
                           return new Dictionary<string, string>();

                   }
               },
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
}
