namespace ObneRen.Groups{
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

using ExcelDna.Integration;
using ObneRen.Libs.TaskQueue;
using GalnerelAddIn.Libs;
using ObneRen.Libs;

/// <summary>
/// Each public static method here is an Excel worksheet function with the same flow. It checks the
/// wizard and authorization, validates the arguments and reads the cache. On a miss it queues a
/// background fetch and shows a placeholder until the result arrives.
/// </summary>
public class StockTradingsFull : Groups.Includes.Main 
{
	/// <summary>
	/// Returns the last price for one stock, date and trading floor as a number, or a message when
	/// no data exists.
	/// </summary>
	[ExcelFunction(HelpTopic="41")]
	public static object GalnerelStockLastPrice(
			[ExcelArgument(Name="StockID")] string stockID,
			[ExcelArgument(Name="Date")] string date,
			[ExcelArgument(Name="TradingFloorId")] int tradingFloorId ) {
		// This check runs before any validation or fetch. Inside the function wizard, or without
		// authorization, the cell gets the message and no request is queued.
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "last_price";
	
		// An empty stock ID gives #VALUE! at once, so an empty key never reaches the cache or the
		// queue.
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);

		// An empty result means the date could not be parsed, which also gives #VALUE! before
		// anything is cached or queued.
		string dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
		if(string.IsNullOrEmpty(dateInMySqlFormat)) return (ExcelError.ExcelErrorValue);


		// This array serves as the ExcelAsyncUtil.Run key together with the method name. Equal
		// arguments on recalculation attach to the same pending call instead of starting a new
		// one. Its order must stay stockID, date, floor.
		object[] functionArgsArr = new object[]{
			stockID,dateInMySqlFormat,tradingFloorId
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The date appears twice because the fetch below takes a start and an end date and gets
		// the same value for both. The key lists the four fetch arguments in call order, e.g.
		// "ID;D;D;2". Every function in this region builds it the same way, so one cached row
		// serves last, bid, ask, average, volume and deals.
		string cacheKey = stockID + ";" + dateInMySqlFormat + ";" + dateInMySqlFormat + ";" + tradingFloorId;
		CacheRegions cacheRegion = CacheRegions.StockTradingsFull;

		object udfResult = null;
		// A cached row only counts as a hit if it holds this function's field. Without the field,
		// the row is treated as a miss and fetched again.
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			// A present but empty field means the source has no value, which differs from a miss.
			// The no-data message is shown and no fetch is made.
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				// Trading figures are returned as numbers so the cell can take part in formulas.
				udfResult = correctedUdfData[udfField].ToDouble();
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					// The Task is built unstarted, so the queue alone decides when the fetch runs.
					// The dates passed here must match the cacheKey layout.
					return GetUdfStockTradingsFull(stockID, dateInMySqlFormat, dateInMySqlFormat, tradingFloorId);
				});
				// The queue gets the same string as the cache key, so it can identify the request
				// by it. This call blocks the async worker thread, not Excel's calculation thread.
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				// A result code that maps to a message, such as an error or refused access, is
				// shown in the cell in place of a number.
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				// A missing or empty response field falls through to the no-data message below.
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue.ToDouble());

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		// This is reached only with a final value, never while the fetch is still pending. It
		// receives the string form of the result.
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
	/// <summary>
	/// Bid price, read from the "buying_quote" field of the shared trading row. The flow is
	/// identical to the last price function.
	/// </summary>
	[ExcelFunction(HelpTopic="42")]
	public static object GalnerelStockBidPrice(
			[ExcelArgument(Name="StockID")] string stockID,
			[ExcelArgument(Name="Date")] string date,
			[ExcelArgument(Name="TradingFloorId")] int tradingFloorId ) {
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "buying_quote";
	
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);

		string dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
		if(string.IsNullOrEmpty(dateInMySqlFormat)) return (ExcelError.ExcelErrorValue);


		object[] functionArgsArr = new object[]{
			stockID,dateInMySqlFormat,tradingFloorId
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The key layout must match the other trading functions so they share one cached row.
		string cacheKey = stockID + ";" + dateInMySqlFormat + ";" + dateInMySqlFormat + ";" + tradingFloorId;
		CacheRegions cacheRegion = CacheRegions.StockTradingsFull;

		object udfResult = null;
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				udfResult = correctedUdfData[udfField].ToDouble();
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					// The request is the same as for last price, so a single fetch fills all
					// trading fields.
					return GetUdfStockTradingsFull(stockID, dateInMySqlFormat, dateInMySqlFormat, tradingFloorId);
				});
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue.ToDouble());

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
	/// <summary>
	/// Ask price, read from the "selling_quote" field of the shared trading row.
	/// </summary>
	[ExcelFunction(HelpTopic="43")]
	public static object GalnerelStockAskPrice(
			[ExcelArgument(Name="StockID")] string stockID,
			[ExcelArgument(Name="Date")] string date,
			[ExcelArgument(Name="TradingFloorId")] int tradingFloorId ) {
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "selling_quote";
	
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);

		string dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
		if(string.IsNullOrEmpty(dateInMySqlFormat)) return (ExcelError.ExcelErrorValue);


		object[] functionArgsArr = new object[]{
			stockID,dateInMySqlFormat,tradingFloorId
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The key layout must match the other trading functions so they share one cached row.
		string cacheKey = stockID + ";" + dateInMySqlFormat + ";" + dateInMySqlFormat + ";" + tradingFloorId;
		CacheRegions cacheRegion = CacheRegions.StockTradingsFull;

		object udfResult = null;
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				udfResult = correctedUdfData[udfField].ToDouble();
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					return GetUdfStockTradingsFull(stockID, dateInMySqlFormat, dateInMySqlFormat, tradingFloorId);
				});
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue.ToDouble());

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
	/// <summary>
	/// Average price, read from the "avar_price" field of the shared trading row. The field name is
	/// the source's own.
	/// </summary>
	[ExcelFunction(HelpTopic="44")]
	public static object GalnerelStockAvgPrice(
			[ExcelArgument(Name="StockID")] string stockID,
			[ExcelArgument(Name="Date")] string date,
			[ExcelArgument(Name="TradingFloorId")] int tradingFloorId ) {
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "avar_price";
	
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);

		string dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
		if(string.IsNullOrEmpty(dateInMySqlFormat)) return (ExcelError.ExcelErrorValue);


		object[] functionArgsArr = new object[]{
			stockID,dateInMySqlFormat,tradingFloorId
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The key layout must match the other trading functions so they share one cached row.
		string cacheKey = stockID + ";" + dateInMySqlFormat + ";" + dateInMySqlFormat + ";" + tradingFloorId;
		CacheRegions cacheRegion = CacheRegions.StockTradingsFull;

		object udfResult = null;
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				udfResult = correctedUdfData[udfField].ToDouble();
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					return GetUdfStockTradingsFull(stockID, dateInMySqlFormat, dateInMySqlFormat, tradingFloorId);
				});
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue.ToDouble());

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
	/// <summary>
	/// Trading volume, read from the "overturn" field of the shared trading row.
	/// </summary>
	[ExcelFunction(HelpTopic="45")]
	public static object GalnerelStockTradingVolume(
			[ExcelArgument(Name="StockID")] string stockID,
			[ExcelArgument(Name="Date")] string date,
			[ExcelArgument(Name="TradingFloorId")] int tradingFloorId ) {
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "overturn";
	
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);

		string dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
		if(string.IsNullOrEmpty(dateInMySqlFormat)) return (ExcelError.ExcelErrorValue);


		object[] functionArgsArr = new object[]{
			stockID,dateInMySqlFormat,tradingFloorId
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The key layout must match the other trading functions so they share one cached row.
		string cacheKey = stockID + ";" + dateInMySqlFormat + ";" + dateInMySqlFormat + ";" + tradingFloorId;
		CacheRegions cacheRegion = CacheRegions.StockTradingsFull;

		object udfResult = null;
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				udfResult = correctedUdfData[udfField].ToDouble();
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					return GetUdfStockTradingsFull(stockID, dateInMySqlFormat, dateInMySqlFormat, tradingFloorId);
				});
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue.ToDouble());

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
	/// <summary>
	/// Number of deals, read from the "agreement_number" field of the shared trading row.
	/// </summary>
	[ExcelFunction(HelpTopic="46")]
	public static object GalnerelStockDealsNumber(
			[ExcelArgument(Name="StockID")] string stockID,
			[ExcelArgument(Name="Date")] string date,
			[ExcelArgument(Name="TradingFloorId")] int tradingFloorId ) {
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "agreement_number";
	
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);

		string dateInMySqlFormat = Utils.ParseAsDateTimeToMySqlFormat(date);
		if(string.IsNullOrEmpty(dateInMySqlFormat)) return (ExcelError.ExcelErrorValue);


		object[] functionArgsArr = new object[]{
			stockID,dateInMySqlFormat,tradingFloorId
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The key layout must match the other trading functions so they share one cached row.
		string cacheKey = stockID + ";" + dateInMySqlFormat + ";" + dateInMySqlFormat + ";" + tradingFloorId;
		CacheRegions cacheRegion = CacheRegions.StockTradingsFull;

		object udfResult = null;
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				udfResult = correctedUdfData[udfField].ToDouble();
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					return GetUdfStockTradingsFull(stockID, dateInMySqlFormat, dateInMySqlFormat, tradingFloorId);
				});
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue.ToDouble());

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
	/// <summary>
	/// Currency of a stock on a trading floor. It takes no date, so it uses a separate region and
	/// fetch from the trading figures.
	/// </summary>
	[ExcelFunction(HelpTopic="47")]
	public static object GalnerelStockCurrency(
			[ExcelArgument(Name="StockID")] string stockID,
			[ExcelArgument(Name="TradingFloorId")] int tradingFloorId ) {
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "currency_name";
	
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);


		// Only two arguments go into the async key. Calls differing only by the date of nearby
		// cells still share one pending call.
		object[] functionArgsArr = new object[]{
			stockID,tradingFloorId
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The key has two parts, e.g. "ID;2". It must not be confused with the four-part keys of
		// the trading region.
		string cacheKey = stockID + ";" + tradingFloorId;
		// The currency comes from the last-price region, not the trading region. A row cached by
		// the trading functions is never consulted here.
		CacheRegions cacheRegion = CacheRegions.StockLastPrice;

		object udfResult = null;
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				udfResult = correctedUdfData[udfField];
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					// The fetch arguments must match the two parts of cacheKey.
					return GetUdfStockLastPrice(stockID, tradingFloorId);
				});
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue);

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
	/// <summary>
	/// Name of a stock, independent of floor and date.
	/// </summary>
	[ExcelFunction(HelpTopic="62")]
	public static object GalnerelStockName(
			[ExcelArgument(Name="StockID")] string stockID ) {
		string messageInWizard = GetInFunctionWizardOrNotAuthorizedMessage();
		if (messageInWizard != string.Empty) return (messageInWizard);
		string udfField = "stock_name";
	
		if (string.IsNullOrEmpty(stockID)) return (ExcelError.ExcelErrorValue);


		object[] functionArgsArr = new object[]{
			stockID
		};
		PrepareFunctionBeforeExecute(functionArgsArr);
		// The stock ID alone is the key, so one cached item serves every cell that asks for this
		// stock's name.
		string cacheKey = stockID;
		// The name comes from the region used for stock lookups.
		CacheRegions cacheRegion = CacheRegions.StockFindItem;

		object udfResult = null;
		Dictionary<string, string> correctedUdfData = GetDataFromCacheIfExists(cacheKey, cacheRegion);
		// Если данные загружены и в них есть нужный ключ, значит все окей
		if (correctedUdfData != null && correctedUdfData.ContainsKey(udfField)) {
			if (string.IsNullOrEmpty(correctedUdfData[udfField])) {
				udfResult = GetNoDataMessage();
			}
			else {
				// The name is text and is returned unconverted.
				udfResult = correctedUdfData[udfField];
			}
		}
		else {
			// Данных в кеше нет, выдаем заглушку и запрашиваем данные в ассинхронном режиме
			udfResult = ExcelAsyncUtil.Run(MethodBase.GetCurrentMethod().Name, functionArgsArr, delegate {
				// Ставим в очередь запрос
				var queueTask = new Task<Dictionary<string, string>>(() => {
					// The stock item is fetched by ID only. Its "stock_name" field supplies the
					// cell value.
					return GetStockItem(stockID);
				});
				Helpers.Result taskResult = Queue.AddAndWait(queueTask, cacheKey);

				// Очередь отработала, проверяем ответ
				string messageByTaskResultCode = GetMessageByErrorCodeIfExists(taskResult.Code);
				if (!string.IsNullOrEmpty(messageByTaskResultCode)) return (messageByTaskResultCode);
				
				Dictionary<string, string> udfResponse = taskResult.Data;
				if (udfResponse != null && udfResponse.TryGetValue(udfField, out var dataValue) && !string.IsNullOrEmpty(dataValue))
					return (dataValue);

				return (GetNoDataMessage());
			});
		}
		// Если результат функции #N/A, то тоже отдаем заглушку.
		// Заглушка скрывает предыдущее значение ячейки и дает возможность перезасетить результат.
		// http://groups.google.com/group/exceldna/browse_thread/thread/9332bad241363b78
		if (udfResult.Equals(ExcelError.ExcelErrorNA)) return GetFetchingDataMessage();
		PrepareFunctionAfterExecute(udfResult.ToString());
		return udfResult;
	}
}

}
