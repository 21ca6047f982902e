using GalnerelAddIn.Libs;
using ObneRen.Groups.Includes;
using ObneRen.Libs.Com;
using ExcelDna.Integration;
using System;
using System.Reflection;

namespace ObneRen.Groups
{
    /// <summary>
    /// Функции группы методов по акциям
    /// </summary>
    public class FunctionsGroupStocks : Main
    {

        /// <summary>
        /// Последняя цена указанной акции за выбранный День
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="date">Текстовое значение даты</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        [ExcelFunction(HelpTopic = "41")]
        public static Object GalnerelStockLastPrice(
            [ExcelArgument(Name = "StockID")] string stockId, 
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] Int32 tradingFloorId)
        {
            // The function name is taken from reflection, so renaming this method changes
            // callerName.
            return RestGetUdfStockTradingsFull(MethodInfo.GetCurrentMethod().Name, stockId, date, tradingFloorId, "last_price", ConvertResultToDouble);
        }

        /// <summary>
        /// Котировка на покупку акции за выбранный День
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="date">Текстовое значение даты</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        [ExcelFunction(HelpTopic = "42")]
        public static Object GalnerelStockBidPrice(
            [ExcelArgument(Name = "StockID")] string stockId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] Int32 tradingFloorId)
        {
            return RestGetUdfStockTradingsFull(MethodInfo.GetCurrentMethod().Name, stockId, date, tradingFloorId, "buying_quote", ConvertResultToDouble);
        }

        /// <summary>
        /// Котировка на продажу акции за выбранный день
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="date">Текстовое значение даты</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        [ExcelFunction(HelpTopic = "43")]
        public static Object GalnerelStockAskPrice(
            [ExcelArgument(Name = "StockID")] string stockId, 
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] Int32 tradingFloorId)
        {
            return RestGetUdfStockTradingsFull(MethodInfo.GetCurrentMethod().Name, stockId, date, tradingFloorId, "selling_quote", ConvertResultToDouble);
        }

        /// <summary>
        /// Цена акции за выбранный день
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="date">Текстовое значение даты</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        [ExcelFunction(HelpTopic = "44")]
        public static Object GalnerelStockAvgPrice(
            [ExcelArgument(Name = "StockID")] string stockId, 
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] Int32 tradingFloorId)
        {
            return RestGetUdfStockTradingsFull(MethodInfo.GetCurrentMethod().Name, stockId, date, tradingFloorId, "avar_price", ConvertResultToDouble);
        }

        /// <summary>
        /// Объём оборота акции за выбранный день
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="date">Текстовое значение даты</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        [ExcelFunction(HelpTopic = "45")]
        public static Object GalnerelStockTradingVolume(
            [ExcelArgument(Name = "StockID")] string stockId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] Int32 tradingFloorId)
        {
            return RestGetUdfStockTradingsFull(MethodInfo.GetCurrentMethod().Name, stockId, date, tradingFloorId, "overturn", ConvertResultToDouble);
        }

        /// <summary>
        /// Количество сделок по акции за выбранный день
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="date">Текстовое значение даты</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        [ExcelFunction(HelpTopic = "46")]
        public static Object GalnerelStockDealsNumber(
            [ExcelArgument(Name = "StockID")] string stockId,
            [ExcelArgument(Name = "Date")] string date,
            [ExcelArgument(Name = "TradingFloorId")] Int32 tradingFloorId)
        {
            return RestGetUdfStockTradingsFull(MethodInfo.GetCurrentMethod().Name, stockId, date, tradingFloorId, "agreement_number", ConvertResultToDouble);
        }

        /// <summary>
        /// Валюта номинала и расчётов по акции
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        [ExcelFunction(HelpTopic = "47")]
        public static Object GalnerelStockCurrency(
            [ExcelArgument(Name = "StockID")] string stockId,
            [ExcelArgument(Name = "TradingFloorId")] Int32 tradingFloorId)
        {
            // Despite the helper's name, this returns the "currency_name" field from the
            // last-price data, cached by stock and trading floor.
            return RestGetUdfStockLastPrice(MethodInfo.GetCurrentMethod().Name, stockId, tradingFloorId, "currency_name");
        }

        /// <summary>
        /// Выводит наименование акции
        /// </summary>
        /// <param name="stockId">Идентификатор акции</param>
        [ExcelFunction(HelpTopic = "62")]
        public static Object GalnerelStockName(
            [ExcelArgument(Name = "StockID")] string stockId)
        {
            // Uses the stock search request and the StockFindItem cache region, keyed only by
            // stockId.
            return RestGetStockItem(MethodInfo.GetCurrentMethod().Name, stockId, "stock_name");
        }

        /// <summary>
        /// Получает данные об биржевых торгах по акции за выбранный день
        /// </summary>
        /// <param name="callerName">Имя вызывающего метода</param>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="date">Текстовое значение даты</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        /// <param name="udfField">Возвращаемое поле</param>
        /// <param name="funcConvert">Функция обработки результата</param>
        /// <param name="funcFormat">Функция форматирования ячейки</param>
        private static Object RestGetUdfStockTradingsFull(String callerName, String stockId, String date, Int32 tradingFloorId, String udfField, Func<String, Object> funcConvert = null, Action<Object> funcFormat = null)
        {
            // The wizard or not-authorized message takes priority and is returned as text instead
            // of a value.
            String notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != String.Empty)
            {
                return notAuthorizedMessage;
            }

            // Checked before Trim, so an ID made only of spaces passes this check and is sent as
            // an empty string.
            if (String.IsNullOrEmpty(stockId))
            {
                return ExcelError.ExcelErrorValue;
            }
            
            // date is not checked for null, so an omitted Date argument would throw here. A date
            // that cannot be parsed gives #VALUE!.
            String preparedDate = GalnerelAddIn.Libs.Utils.ParseAsDateTimeToMySqlFormat(date.Trim());
            if (String.IsNullOrEmpty(preparedDate))
            {
                return ExcelError.ExcelErrorValue;
            }
            
            // The trimmed ID is used both in the request and in the cache key, so " ABC" and "ABC"
            // share one cache entry.
            String preparedStockId = stockId.Trim();
            
            // The order of the parameters (stock, floor, date) is the positional contract of the
            // batched operation.
            Object[] parameters = new Object[]
            {
                preparedStockId,
                tradingFloorId,
                preparedDate,
            };

            // Example: field last_price, stock ABC, floor 1 and a date give
            // "stocks/stock_tradings_full/last_price;ABC;1;" followed by the date. Each field has
            // its own key, so the six trading functions queue separate operations for the same
            // day.
            String cacheKey = String.Format
            (
                "{0}/{1};{2};{3};{4}",
                "stocks/stock_tradings_full",
                udfField,
                preparedStockId,
                tradingFloorId,
                preparedDate
            );
            
            // Goes through the batched queue, unlike the two helpers below, which call the REST
            // service directly through CallRestFunction.
            var result = CallRestPackageFunction(
                callerName,
                "stocks/stock_tradings_full/" + udfField,
                parameters,
                cacheKey,
                funcConvert, false);

            // The format action runs with whatever CallRestPackageFunction returned, which may be
            // an error or a message.
            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }

        /// <summary>
        /// Получает данные о последней цене акции
        /// </summary>
        /// <param name="callerName">Имя вызывающего метода</param>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="tradingFloorId">Идентификатор торговой площадки</param>
        /// <param name="udfField">Возвращаемое поле</param>
        /// <param name="funcConvert">Функция обработки результата</param>
        /// <param name="funcFormat">Функция форматирования ячейки</param>
        private static Object RestGetUdfStockLastPrice(String callerName, String stockId, Int32 tradingFloorId, String udfField, Func<String, Object> funcConvert = null, Action<Object> funcFormat = null)
        {
            String notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != String.Empty)
            {
                return notAuthorizedMessage;
            }

            // Here the stockId is not trimmed, so surrounding spaces become part of both the
            // request and the cache key.
            if (String.IsNullOrEmpty(stockId))
            {
                return ExcelError.ExcelErrorValue;
            }

            Object[] parameters = new Object[]
            {
                stockId,
                tradingFloorId
            };

            // Example: stock ABC on floor 2 gives the key "ABC;2". The key has no date or field,
            // so every field for that pair comes from one cached answer.
            var cacheKey = String.Format("{0};{1}", stockId, tradingFloorId);
            
            var result = CallRestFunction(callerName, parameters, cacheKey, CacheRegions.StockLastPrice, udfField, () =>
            {
                var restConnector = Libs.Com.Utils.GetInstance().GetRestStocksInstance();
                // Uses the shared ConnectionTimeout, not the fixed 10000 that the batch worker
                // sets.
                restConnector.ConnectionTimeout = ConnectionTimeout;
                return PrepareData(restConnector.StockLastPrice(stockId, tradingFloorId), RequestFields.LIST_FIELDS_UDF_STOCK_LAST_PRICE);
            }, funcConvert);

            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }

        /// <summary>
        /// Получает данные об акции
        /// </summary>
        /// <param name="callerName">Имя вызывающего метода</param>
        /// <param name="stockId">Идентификатор акции</param>
        /// <param name="udfField">Возвращаемое поле</param>
        /// <param name="funcConvert">Функция обработки результата</param>
        /// <param name="funcFormat">Функция форматирования ячейки</param>
        private static Object RestGetStockItem(String callerName, String stockId, String udfField, Func<String, Object> funcConvert = null, Action<Object> funcFormat = null)
        {
            String notAuthorizedMessage = GetInFunctionWizardOrNotAuthorizedMessage();
            if (notAuthorizedMessage != String.Empty)
            {
                return notAuthorizedMessage;
            }

            if (String.IsNullOrEmpty(stockId))
            {
                return ExcelError.ExcelErrorValue;
            }

            Object[] parameters = new Object[]
            {
                stockId
            };

            // stockId is passed as-is as the cache key, without trimming.
            var result = CallRestFunction(callerName, parameters, stockId, CacheRegions.StockFindItem, udfField, () =>
            {
                var restConnector = Libs.Com.Utils.GetInstance().GetRestStocksInstance();
                restConnector.ConnectionTimeout = ConnectionTimeout;
                return PrepareData(restConnector.StockFindItem(stockId), RequestFields.LIST_FIELDS_UDF_STOCK_FIND_ITEM);
            }, funcConvert);

            if (funcFormat != null)
            {
                funcFormat(result);
            }

            return result;
        }
        
    }

}
