/*
 * Provides two Excel functions that read one quote field, "pay" or "sca", for a mutual fund on one
 * date. Both go through one helper that checks authorization, fund id and date. The helper then
 * calls CallRestFunction with a loader that requests a date range whose start and end are the same
 * day. For the same fund and date, both functions build identical cache keys in the same region
 * and differ only in the field they ask for.
 */
using System;
using System.Reflection;
using ExcelDna.Integration;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Com;

namespace ObneRen.Groups
{
    /// <summary> Взаимные и инвестиционные фонды</summary>
    public class FunctionsGroupMutualFundsQuotes : Main
    {
        /// <summary>
        /// Цена внутренней сделки купли–продажи пая (в рубле) 
        /// </summary>
        /// <param name="fundId">Идентификатор фонда</param>
        /// <param name="date">Дата</param>
        [ExcelFunction(HelpTopic = "39")]
        public static object GalnerelMutualFundShare([ExcelArgument(Name = "FundID")] string fundId, [ExcelArgument(Name = "Date")] string date)
        {
            return RestGetUdfMutualFundsQuotesOnDate(MethodInfo.GetCurrentMethod().Name, fundId, date, "pay", ConvertResultToDouble);
        }

        /// <summary>
        /// Стоимость одного инвестиционного пая 
        /// </summary>
        /// <param name="fundId">Идентификатор фонда</param>
        /// <param name="date">Дата</param>
        [ExcelFunction(HelpTopic = "40")]
        public static object GalnerelMutualFundNAV([ExcelArgument(Name = "FundID")] string fundId, [ExcelArgument(Name = "Date")] string date)
        {
            return RestGetUdfMutualFundsQuotesOnDate(MethodInfo.GetCurrentMethod().Name, fundId, date, "sca", ConvertResultToDouble);
        }

        /// <summary>
        /// Failures return in this order: an authorization message, #VALUE! for an empty fund id,
        /// then #VALUE! for a date that cannot be parsed.
        /// </summary>
        private static object RestGetUdfMutualFundsQuotesOnDate(string callerName, string fundId, string date, string udfField, System.Func<string, object> funcConvert = null, System.Action<object> funcFormat = null)
        {
            string msgNotAuthorized = GetInFunctionWizardOrNotAuthorizedMessage();
            if (msgNotAuthorized != string.Empty)
            {
                return msgNotAuthorized;
            }

            if (string.IsNullOrEmpty(fundId))
            {
                return ExcelError.ExcelErrorValue;
            }

            string dateInMySqlFormat = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date);
            if (string.IsNullOrEmpty(dateInMySqlFormat))
            {
                return ExcelError.ExcelErrorValue;
            }

            object[] parameters = { fundId, dateInMySqlFormat };
            // The date appears twice to mirror the from and to arguments of the request. For
            // example, fund "F" on day D gives "F;D;D", with D in MySQL format.
            string cacheKey = $"{fundId};{dateInMySqlFormat};{dateInMySqlFormat}";

            object result = CallRestFunction(callerName, parameters, cacheKey, CacheRegions.MutualFundsQuotesOnDate, udfField, () =>
            {
                var repoApiRest = Utils.GetInstance().GetRestMutualFundsInstance();
                repoApiRest.ConnectionTimeout = ConnectionTimeout;

                // Passing the same date as both bounds asks for a one-day range. The field list
                // holds pay and sca, the two fields these functions read.
                return PrepareData(repoApiRest.UdfMutualFundsQuotesOnDate(fundId, dateInMySqlFormat, dateInMySqlFormat), RequestFields.LIST_FIELDS_UDF_MUTUAL_FUNDS_QUOTES_ON_DATE);
            }, funcConvert);

            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }
    }
}
