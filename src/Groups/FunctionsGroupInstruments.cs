/*
 * Excel function that looks up an instrument by its code. It returns the instrument's type by
 * default, or its id when the optional argument is "id" in any case. The chosen field becomes the
 * last segment of the REST endpoint path.
 */
using System;
using System.Reflection;
using GalnerelAddIn;
using ExcelDna.Integration;

namespace ObneRen.Groups
{
	public class FunctionsGroupInstruments : Includes.Main
	{
		
		[ExcelFunction(HelpTopic = "106")]
		public static object GalnerelInstrumentType(
			[ExcelArgument(Name = "Code")] string code,
			[ExcelArgument(Name = "Id", Description = "optional")] string id = null)
		{
			//если поле указано явно - используем его, в остальных случаях вернем инструмент
			string udfField = !string.IsNullOrWhiteSpace(id) && id.Trim().ToLower().Equals("id") ? "id" : "type";

			return SendResultToExcel(RunRest(() =>
			{
				return PackagedGetInstrumentType(MethodBase.GetCurrentMethod().Name, code, udfField);
			}));
		}

		private static RestFuncResult PackagedGetInstrumentType(string callerName, string code, string udfField)
		{
			// A code made only of whitespace passes this check and is sent as an empty string
			// after trimming.
			if (string.IsNullOrEmpty(code))
			{
				return RestFuncResult.Error;
			}
			string trimmedCode = code.Trim();

			object[] aParams = new object[] { trimmedCode };
			string funcName = "instruments/find_typed_by_code/" + udfField;
			// The key includes the field segment, so type and id lookups for one code are cached
			// separately.
			string cacheKey = $"{funcName};{trimmedCode}";
			return CallRestPackageFunction(callerName, funcName, aParams, cacheKey);
		}
	}
}
