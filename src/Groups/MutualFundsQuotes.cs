using System.Collections.Generic;
using ExcelDna.Integration;
using System.Reflection;
using System.Threading.Tasks;
using GalnerelAddIn;
using GalnerelAddIn.Libs;
using GalnerelAddIn.Libs.DataParser;
using ObneRen.Groups.Includes;
using ObneRen.Libs.TaskQueue;
using ObneRen.Libs.TaskQueue.Helpers;
using ExcelDna.Integration.Rtd;

namespace ObneRen.Groups
{
	public class MutualFundsQuotes : Includes.Main
	{


		#region GalnerelMutualFundShare
		/// <summary>
		/// Returns the participation share for the fund and date, from the cache or through the
		/// request queue.
		/// </summary>
		[ExcelFunction(HelpTopic = "39")]

		public static object GalnerelMutualFundShare(
			[ExcelArgument(Name = "FundID")] string fundId, [ExcelArgument(Name = "Date")] string date)
		{
			// нельзя сделать обобщенно, т.к. параметры функции не object и каждый может иметь свои атрибуты валидации
			var noAccess = GetInFunctionWizardOrNotAuthorizedMessage();
			// Access is checked before any validation, so in the Function Wizard or without
			// authorization no fetch is ever queued.
			if (noAccess != string.Empty)
			{
				return noAccess;
			}

			// Field name in the result dictionary that both the cache and the fetched data use.
			const string udfField = "pay";

			// валидация
			if (string.IsNullOrEmpty(fundId))
			{
				return ExcelError.ExcelErrorValue;
			}

			// A date that cannot be parsed gives #VALUE! without touching the cache or the queue.
			var dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
			if (string.IsNullOrEmpty(dateInMySqlFormat))
			{
				return ExcelError.ExcelErrorValue;
			}

			// создание массива входных параметров для передачи в PrepareFunctionBeforeExecute() и ExcelAsyncUtil.Run()
			var inputParams = new object[] { fundId, dateInMySqlFormat };

			// действия перед выполнением функции
			PrepareFunctionBeforeExecute(inputParams);

			// формирование ключа кеширования
			var cacheKeyParam1 = fundId;
			var cacheKeyParam2 = dateInMySqlFormat;
			var cacheKeyParam3 = dateInMySqlFormat;
			// The date appears twice because the fetch takes a start and an end date; with the
			// example fund "F1" and date "2020-01-31" the key is "F1;2020-01-31;2020-01-31". It
			// must match the key passed to Queue.AddAndWait so later recalculations hit the cache.
			var cacheKey = cacheKeyParam1 + ";" + cacheKeyParam2 + ";" + cacheKeyParam3;

			// задание региона кеширования
			var cacheRegion = CacheRegions.MutualFundsQuotesOnDate;

			// выполнение функции ф-ии
			object functionReturn = null;

			var cachedData = GetDataFromCacheIfExists(cacheKey, cacheRegion); // попытка получить данные из кеша
			// An entry without this field falls through to a fresh fetch instead of reporting no
			// data.
			if (cachedData != null && cachedData.ContainsKey(udfField))
			{
				// данные есть в кеше
				if (string.IsNullOrEmpty(cachedData[udfField]))
				{
					// в базе нет данных
					functionReturn = GetNoDataMessage();
				}
				else
				{
					// есть данные -> преобразование к числу
					functionReturn = cachedData[udfField].ToDouble();
				}
			}
			else
			{
				// данных в кеше нет -> асинхронное получение данных через очередь
				functionReturn = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, inputParams, delegate
				{
					// Both functions fetch with the same task and key, so one fetch fills the
					// entry that serves the share ("pay") and the NAV ("sca") for a fund and date.
					var result = Queue.AddAndWait(new Task<Dictionary<string, string>>(() => GetUdfMutualFundsQuotesOnDate(fundId, dateInMySqlFormat, dateInMySqlFormat)), cacheKey);

					var udfError = GetMessageByErrorCodeIfExists(result.Code);
					if (!string.IsNullOrEmpty(udfError))
					{
						return udfError;
					}
					// A missing or empty field counts as no data rather than as an error; only a
					// known error code yields an error message.
					if (result.Data != null && result.Data.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					{
						return dataValue.ToDouble();
					}
					return GetNoDataMessage();
				});
			}

			// отложенная загрузка данных (возвращается 42)
			if (functionReturn.Equals(ExcelError.ExcelErrorNA))
			{
				return GetFetchingDataMessage();
			}

			// действия после выполнения функции
			PrepareFunctionAfterExecute(functionReturn.ToString());

			// функция завершена
			return functionReturn;
		}
		#endregion

		#region GalnerelMutualFundNAV
		/// <summary>
		/// Returns the net asset value for the fund and date; it differs from the share function
		/// only in the field read from the result.
		/// </summary>
		[ExcelFunction(HelpTopic = "40")]

		public static object GalnerelMutualFundNAV(
			[ExcelArgument(Name = "FundID")] string fundId, [ExcelArgument(Name = "Date")] string date)
		{
			// нельзя сделать обобщенно, т.к. параметры функции не object и каждый может иметь свои атрибуты валидации
			var noAccess = GetInFunctionWizardOrNotAuthorizedMessage();
			if (noAccess != string.Empty)
			{
				return noAccess;
			}

			// Field name in the result dictionary that both the cache and the fetched data use.
			const string udfField = "sca";

			// валидация
			if (string.IsNullOrEmpty(fundId))
			{
				return ExcelError.ExcelErrorValue;
			}

			var dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
			if (string.IsNullOrEmpty(dateInMySqlFormat))
			{
				return ExcelError.ExcelErrorValue;
			}

			// создание массива входных параметров для передачи в PrepareFunctionBeforeExecute() и ExcelAsyncUtil.Run()
			var inputParams = new object[] { fundId, dateInMySqlFormat };

			// действия перед выполнением функции
			PrepareFunctionBeforeExecute(inputParams);

			// формирование ключа кеширования
			var cacheKeyParam1 = fundId;
			var cacheKeyParam2 = dateInMySqlFormat;
			var cacheKeyParam3 = dateInMySqlFormat;
			var cacheKey = cacheKeyParam1 + ";" + cacheKeyParam2 + ";" + cacheKeyParam3;

			// задание региона кеширования
			var cacheRegion = CacheRegions.MutualFundsQuotesOnDate;

			// выполнение функции ф-ии
			object functionReturn = null;

			var cachedData = GetDataFromCacheIfExists(cacheKey, cacheRegion); // попытка получить данные из кеша
			if (cachedData != null && cachedData.ContainsKey(udfField))
			{
				// данные есть в кеше
				if (string.IsNullOrEmpty(cachedData[udfField]))
				{
					// в базе нет данных
					functionReturn = GetNoDataMessage();
				}
				else
				{
					// есть данные -> преобразование к числу
					functionReturn = cachedData[udfField].ToDouble();
				}
			}
			else
			{
				// данных в кеше нет -> асинхронное получение данных через очередь
				functionReturn = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, inputParams, delegate
				{
					var result = Queue.AddAndWait(new Task<Dictionary<string, string>>(() => GetUdfMutualFundsQuotesOnDate(fundId, dateInMySqlFormat, dateInMySqlFormat)), cacheKey);

					var udfError = GetMessageByErrorCodeIfExists(result.Code);
					if (!string.IsNullOrEmpty(udfError))
					{
						return udfError;
					}
					if (result.Data != null && result.Data.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					{
						return dataValue.ToDouble();
					}
					return GetNoDataMessage();
				});
			}

			// отложенная загрузка данных (возвращается 42)
			if (functionReturn.Equals(ExcelError.ExcelErrorNA))
			{
				return GetFetchingDataMessage();
			}

			// действия после выполнения функции
			PrepareFunctionAfterExecute(functionReturn.ToString());

			// функция завершена
			return functionReturn;
		}
		#endregion
		
	}
}
