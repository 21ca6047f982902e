/*
 * Exposes Excel worksheet functions that return one detail about the issuer of a bond: tax number,
 * registration number, LEI, country, industry, name or type. Every public function forwards its
 * own name, the bond id and one field name to RestGetInfoByEmissionCode. That method checks
 * authorization and the bond id, and then hands CallRestFunction a lambda. The lambda asks the
 * Emitents REST client for the issuer record and reduces it to LIST_FIELDS_EMITENTS with
 * PrepareData.
 */
using ExcelDna.Integration;
using GalnerelAddIn.REST.Settings;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Com;
using GalnerelAddIn.Libs;
using ObneRen.Properties;
using System.Reflection;
using System;
using GalnerelAddIn.REST.Helpers;

namespace ObneRen
{
    namespace Groups
    {
        public class EmitentsGroup : Main
        {
            [ExcelFunction(HelpTopic = "116")]
            public static object GalnerelEmitentTIN([ExcelArgument(Name = "BondID")] string bondId)
            {
                // All seven functions send the same request for a bond and differ only in the
                // field name they read from the issuer record.
                return RestGetInfoByEmissionCode(MethodInfo.GetCurrentMethod().Name, bondId, "emitent_inn");
            }

            [ExcelFunction(HelpTopic = "117")]
            public static object GalnerelEmitentPSRN([ExcelArgument(Name = "BondID")] string bondId)
            {
                return RestGetInfoByEmissionCode(MethodInfo.GetCurrentMethod().Name, bondId, "ogrn");
            }

            [ExcelFunction(HelpTopic = "118")]
            public static object GalnerelEmitentLEI([ExcelArgument(Name = "BondID")] string bondId)
            {
                return RestGetInfoByEmissionCode(MethodInfo.GetCurrentMethod().Name, bondId, "emitent_lei");
            }

            [ExcelFunction(HelpTopic = "119")]
            public static object GalnerelEmitentCountry([ExcelArgument(Name = "BondID")] string bondId)
            {
                return RestGetInfoByEmissionCode(MethodInfo.GetCurrentMethod().Name, bondId, "country_name");
            }

            [ExcelFunction(HelpTopic = "120")]
            public static object GalnerelEmitentIndustry([ExcelArgument(Name = "BondID")] string bondId)
            {
                return RestGetInfoByEmissionCode(MethodInfo.GetCurrentMethod().Name, bondId, "branch_name");
            }

            [ExcelFunction(HelpTopic = "121")]
            public static object GalnerelEmitentName([ExcelArgument(Name = "BondID")] string bondId)
            {
                return RestGetInfoByEmissionCode(MethodInfo.GetCurrentMethod().Name, bondId, "full_name");
            }

            [ExcelFunction(HelpTopic = "122")]
            public static object GalnerelEmitentType([ExcelArgument(Name = "BondID")] string bondId)
            {
                return RestGetInfoByEmissionCode(MethodInfo.GetCurrentMethod().Name, bondId, "type_name");
            }

            /// <summary>
            /// REST запрос по выпуску 
            /// </summary>
            /// <param name="callerName">имя вызывающего метода</param>
            /// <param name="bondId">ISIN выпуска</param>
            /// <param name="udfField">имя поля для выдачи</param>
            /// <param name="funcConvert">функция конвертация данных</param>
            /// <param name="funcFormat">выделение запроса и статуса цветом</param>
            private static object RestGetInfoByEmissionCode(string callerName, string bondId, string udfField, Func<string, object> funcConvert = null, Action<object> funcFormat = null)
            {
                // Authorization is checked before the bond id, so an unauthorized user gets this
                // message even for an empty id.
                string errorMessage = GetInFunctionWizardOrNotAuthorizedMessage();

                if (errorMessage != string.Empty)
                {
                    return errorMessage;
                }

                if (string.IsNullOrEmpty(bondId))
                {
                    return ExcelError.ExcelErrorValue;
                }

                object[] parameters = { bondId };
                // The empty check above rules out null here, so the key is always the bond id
                // itself.
                string key = bondId ?? "";

                CacheRegions cacheRegion = CacheRegions.Emitents;

                object result = CallRestFunction(
                    callerName,
                     parameters,
                     key,
                     cacheRegion,
                     udfField,

                 () =>
                 {
                     GalnerelAddIn.REST.Emitents rest = ObneRen.Libs.Com.Utils.GetInstance().GetRestEmitentsInstance();
                     rest.ConnectionTimeout = ConnectionTimeout;

                     // The issuer lookup is keyed by the bond's emission code and restricted to
                     // the fields in LIST_FIELDS_EMITENTS.
                     return PrepareData(rest.GetInfoByEmissionCode(bondId), RequestFields.LIST_FIELDS_EMITENTS);
                 },
                 funcConvert
               );

                if (funcFormat != null)
                {
                    funcFormat.Invoke(result);
                }

                return result;
            }
        }
    }
}
