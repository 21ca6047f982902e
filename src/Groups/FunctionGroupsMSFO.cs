/*
 * Excel worksheet function that returns one financial report figure for a stock or bond issuer on
 * a given date. It validates the inputs, looks up the issuer id from the stock or bond code, and
 * then calls two REST endpoints for the same report code: the financial-sector one and the
 * real-sector one. Both calls run before either result is checked. The financial-sector result
 * wins if it succeeds; otherwise the real-sector one is used. A successful value is turned into a
 * double when it parses and stays a string when it does not.
 */
using System;
using System.Reflection;
using GalnerelAddIn;
using GalnerelAddIn.Libs;
using ExcelDna.Integration;

namespace ObneRen.Groups
{
	public class FunctionGroupsMSFO : Includes.Main
	{
		
		[ExcelFunction(HelpTopic = "107")]
		public static object GalnerelIFRS(
			[ExcelArgument(Name = "Id")] string id,
			[ExcelArgument(Name = "Type")] string type,
			[ExcelArgument(Name = "Date")] string date,
			[ExcelArgument(Name = "Code")] int code,
			[ExcelArgument(Name = "DateRule", Description = "optional")] string dateRule = "NA")
		{
			RestFuncResult result = RunRest(
				() =>
				{
					return PackagedGetIFRS(MethodBase.GetCurrentMethod().Name,id, type, date,  code, dateRule);
				});
			//если преобразование в дабл не удалось результат остается строкой
			if (result.Status == ERestFuncStatus.Success && result.Value != null)
			{
				// ConvertResultToDouble gives null when the text does not parse, so the value is
				// only replaced on a successful conversion.
				object converted = ConvertResultToDouble((string) result.Value);
				if (converted != null)
				{
					result.Value = converted;
				}
			}
			return SendResultToExcel(result);
		}

		private static RestFuncResult PackagedGetIFRS(string callerName, string id, string type, string date, int code, string dateRule,
				Func<string, object> funcConvert = null, Action<object> funcFormat = null)
		{
			if (string.IsNullOrWhiteSpace(id)
			    || string.IsNullOrWhiteSpace(date) || string.IsNullOrWhiteSpace(type)
			    || !Utils.TryParseAsDateTime(date.Trim(), out DateTime tDate))
			{
				return RestFuncResult.Error;
			}

			// The parsed date is rewritten as yyyy-MM-dd, and that form goes into both the request
			// parameters and the cache keys.
			Utils.TryDateFormat(tDate, "yyyy-MM-dd", out string tDateStr);
			// A null or empty rule means "NA"; any other value is trimmed and upper-cased, so "
			// prev " becomes "PREV".
			string tDateRule = string.IsNullOrEmpty(dateRule) ? "NA" : dateRule.Trim().ToUpper();
			if (tDateRule != "NA" && tDateRule != "PREV" && tDateRule != "FOLL")
			{
				return RestFuncResult.Error;
			}

			//сначала получим код эмитента
			RestFuncResult emitent;
			// The type is trimmed but matched case-sensitively, so "Stock" falls to the error
			// branch.
			switch (type.Trim())
			{
				case "stock":
					emitent = FunctionsGroupStocks.PackagedGetStocksItem(callerName, id, "emitents_id");
					break;
				case "bond":
					emitent = FunctionsGroupEmitents.PackagedGetEmitentsInfoByEmissionCode(callerName, id, "id");
					break;
				default:
					return RestFuncResult.Error;
			}

			// If the issuer lookup gives no value or a non-integer value, the result is NoData and
			// carries whatever that lookup returned.
			if (emitent.Value == null || !int.TryParse(emitent.Value.ToString(), out int emitentId))
			{
				return new RestFuncResult(ERestFuncStatus.NoData, emitent.Value);
			}

			object[] aParams = new object[] { emitentId, tDateStr, tDateRule };
			//и вызовем нужную функцию
			string funcName = $"fin_reports/msfo_fin_sector_ondate/{code}";
			// The key joins the endpoint and every parameter with ";", so each code, issuer, date
			// and rule gets its own cache entry.
			string cacheKey = $"{funcName};{emitentId};{tDateStr};{tDateRule}";
			RestFuncResult resMsfo = CallRestPackageFunction(callerName, funcName, aParams, cacheKey);
			funcName = $"fin_reports/msfo_real_sector_ondate/{code}";
			cacheKey = $"{funcName};{emitentId};{tDateStr};{tDateRule}";
			RestFuncResult resSfo = CallRestPackageFunction(callerName, funcName, aParams, cacheKey);

			//ПЕРВЫЙ ВЫЗОВ
			ConvertAndFormatResult(ref resMsfo, funcConvert, funcFormat);
			//если нашло - возвращаем, иначе - пробуем найти в sfo
			if (resMsfo.Status == ERestFuncStatus.Success)
			{
				return resMsfo;
			}
			//ДРУГОЙ - ВТОРОЙ
			ConvertAndFormatResult(ref resSfo, funcConvert, funcFormat);
			if (resSfo.Status == ERestFuncStatus.Success)
			{
				return resSfo;
			}
			// When neither endpoint succeeds, the financial-sector result is returned, so its
			// status is the one reported.
			return resMsfo;
		}
	}
}
