/*
 * Exposes stock market data as Excel worksheet functions through Excel-DNA. Each public static
 * method is a registered UDF that picks one field of one REST resource: full trading data, last
 * price, trade indicators, static stock data, dividends or realtime quotes. It hands RunRest a
 * lambda wrapping a private Packaged* helper, optionally with a converter and a cell formatter,
 * and returns whatever SendResultToExcel makes of that. The helpers trim and check the inputs and
 * return RestFuncResult.Error on bad input. Otherwise they build the path
 * "stocks/<resource>/<field>", the ordered parameter array and a semicolon-joined cacheId, then
 * call CallRestPackageFunction. The class keeps no fields of its own.
 */
using System;
using System.Reflection;
using GalnerelAddIn.Libs;
using ObneRen.Groups.Includes;
using ExcelDna.Integration;
using GalnerelAddIn;

namespace ObneRen.Groups
{
    /// <summary>
    /// RunRest, SendResultToExcel, CallRestPackageFunction, RestFuncResult, the ConvertResultTo*
    /// converters and the FormatCellAs* formatters are all used unqualified, so they come through
    /// the Main base class. Every UDF below follows one shape, and adding one means choosing a
    /// helper and a udfField string that becomes the last segment of the request path.
    /// </summary>
    public class FunctionsGroupStocks : Main
    {
        
        #region Group RestAffiliatedFunctions


        #region Table stock_tradings_full
        #region UDF 120

        /// <summary>
        /// Registered as an Excel function with help topic 120. It reads the last_price field of
        /// stock_tradings_full for one stock, date and trading floor. If the date text does not
        /// parse, the helper returns Error without sending anything.
        /// </summary>
        [ExcelFunction(HelpTopic = "120")]
        public static object GalnerelStockLastPrice([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                  [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // The result goes through ConvertResultToDouble and no formatter is given, so the cell
            // keeps its own format, unlike the change functions for topics 207 to 209.
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "last_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 121

        /// <summary>
        /// Same as topic 120 but reads buying_quote. The realtime bid at topic 150 asks for the
        /// same field name on a different resource path, so the two never share a cacheId.
        /// </summary>
        [ExcelFunction(HelpTopic = "121")]
        public static object GalnerelStockBidPrice([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                 [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "buying_quote"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 122

        /// <summary>
        /// Reads selling_quote from stock_tradings_full for the given date. Topic 149 reads the
        /// same field without a date from the realtime resource.
        /// </summary>
        [ExcelFunction(HelpTopic = "122")]
        public static object GalnerelStockAskPrice([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                 [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "selling_quote"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 123

        /// <summary>
        /// Reads the avar_price field of stock_tradings_full, converted to double.
        /// </summary>
        [ExcelFunction(HelpTopic = "123")]
        public static object GalnerelStockAvgPrice([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                 [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "avar_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion
        #region UDF 124

        /// <summary>
        /// Reads the overturn field for the stock, date and trading floor.
        /// </summary>
        [ExcelFunction(HelpTopic = "124")]
        public static object GalnerelStockTradingVolume([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                      [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "overturn"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 125

        /// <summary>
        /// Reads agreement_number. It goes through ConvertResultToDouble like the other numeric
        /// fields, so it reaches Excel as a double rather than an integer type.
        /// </summary>
        [ExcelFunction(HelpTopic = "125")]
        public static object GalnerelStockDealsNumber([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                    [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "agreement_number"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 126

        /// <summary>
        /// Reads legal_close_price from stock_tradings_full for the given date.
        /// </summary>
        [ExcelFunction(HelpTopic = "126")]
        public static object GalnerelStockLegalClose([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                   [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "legal_close_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion
        #region UDF 127

        /// <summary>
        /// Reads the capitalization field. The path ends in the field name, so this and topic 128
        /// build different paths and different cacheIds for the same stock and date.
        /// </summary>
        [ExcelFunction(HelpTopic = "127")]
        public static object GalnerelStockCapitalization([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                       [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "capitalization"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 128

        /// <summary>
        /// Reads capitalization_usd, using the same validation and date formatting as the other
        /// stock_tradings_full functions.
        /// </summary>
        [ExcelFunction(HelpTopic = "128")]
        public static object GalnerelStockCapitalizationUSD([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                          [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "capitalization_usd"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 207

        /// <summary>
        /// Reads change_1_day and passes FormatCellAsPercent as a third argument to RunRest, after
        /// ConvertResultToDouble.
        /// </summary>
        [ExcelFunction(HelpTopic = "207")]
        public static object GalnerelStockChange1D([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                 [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            // The layout is RunRest(lambda, converter, formatter). The three change functions are
            // the only stock_tradings_full UDFs that supply a formatter.
            return SendResultToExcel(
                                        RunRest
                                            (() => PackagedGetStocksStockTradingsFull
                                                       (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "change_1_day"),
                                             ConvertResultToDouble, FormatCellAsPercent),
                                        true);
        }

        #endregion

        #region UDF 208

        /// <summary>
        /// Same as topic 207 but for change_30_day, also shown as a percentage.
        /// </summary>
        [ExcelFunction(HelpTopic = "208")]
        public static object GalnerelStockChange30D([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                  [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest
                                            (() => PackagedGetStocksStockTradingsFull
                                                       (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "change_30_day"),
                                             ConvertResultToDouble, FormatCellAsPercent),
                                        true);
        }

        #endregion

        #region UDF 209

        /// <summary>
        /// Same as topic 207 but for change_365_day, also formatted as a percentage.
        /// </summary>
        [ExcelFunction(HelpTopic = "209")]
        public static object GalnerelStockChange365D([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                   [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest
                                            (() => PackagedGetStocksStockTradingsFull
                                                       (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "change_365_day"),
                                             ConvertResultToDouble, FormatCellAsPercent),
                                        true);
        }

        #endregion
        #region UDF 210

        /// <summary>
        /// Reads the micex_marketprice3 field. It is numeric like the prices above and gets no
        /// percent formatting.
        /// </summary>
        [ExcelFunction(HelpTopic = "210")]
        public static object GalnerelStockMarketPrice3([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                     [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest
                                            (() => PackagedGetStocksStockTradingsFull
                                                       (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "micex_marketprice3"),
                                             ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 211

        /// <summary>
        /// Reads max_price for the stock, date and trading floor.
        /// </summary>
        [ExcelFunction(HelpTopic = "211")]
        public static object GalnerelStockMaxPrice([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                 [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "max_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 212

        /// <summary>
        /// Reads min_price. Like every stock_tradings_full call, an empty or whitespace StockID
        /// returns Error first.
        /// </summary>
        [ExcelFunction(HelpTopic = "212")]
        public static object GalnerelStockMinPrice([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                 [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "min_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 213

        /// <summary>
        /// Reads open_price, the last stock_tradings_full field in this group.
        /// </summary>
        [ExcelFunction(HelpTopic = "213")]
        public static object GalnerelStockOpenPrice([ExcelArgument(Name = "StockID")] string stockId, [ExcelArgument(Name = "Date")] string date,
                                                  [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsFull
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, tradingFloorId, "open_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion
        #endregion

        #region Table stock_last_price

        #region UDF 129

        /// <summary>
        /// Reads currency_name from stock_last_price. It takes no date, and no converter is passed
        /// because the field is text.
        /// </summary>
        [ExcelFunction(HelpTopic = "129")]
        public static object GalnerelStockCurrency([ExcelArgument(Name = "StockID")] string stockId,
                                                 [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockLastPrice
                                                          (MethodBase.GetCurrentMethod().Name, stockId, tradingFloorId, "currency_name")),
                                        true);
        }

        #endregion

        #region UDF 130

        /// <summary>
        /// Reads the date field of stock_last_price. It is converted with ConvertResultToDateTime
        /// and shown with FormatCellAsDateTime, the same pair the dividend date functions use.
        /// </summary>
        [ExcelFunction(HelpTopic = "130")]
        public static object GalnerelStockLastTradingDate([ExcelArgument(Name = "StockID")] string stockId,
                                                        [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockLastPrice
                                                          (MethodBase.GetCurrentMethod().Name, stockId, tradingFloorId, "date"),
                                                ConvertResultToDateTime, FormatCellAsDateTime),
                                        true);
        }

        #endregion

        #endregion

        #region Table stock_trade_indicators

        #region UDF 131

        /// <summary>
        /// Reads the ticker from stock_trade_indicators. The helper always appends
        /// joinStockInfoData = true to the request parameters and to the cacheId.
        /// </summary>
        [ExcelFunction(HelpTopic = "131")]
        public static object GalnerelStockTicker([ExcelArgument(Name = "StockID")] string stockId,
                                               [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradeIndicators
                                                          (MethodBase.GetCurrentMethod().Name, stockId, tradingFloorId, "ticker")),
                                        true);
        }

        #endregion

        #region UDF 132

        /// <summary>
        /// Reads beta_value from stock_trade_indicators as a double. The Excel name is
        /// GalnerelBetaCoefficient, without the Stock prefix used by its neighbours.
        /// </summary>
        [ExcelFunction(HelpTopic = "132")]
        public static object GalnerelBetaCoefficient([ExcelArgument(Name = "StockID")] string stockId,
                                                   [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradeIndicators
                                                          (MethodBase.GetCurrentMethod().Name, stockId, tradingFloorId, "beta_value"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #endregion
        #region Table stock_info

        #region UDF 133

        /// <summary>
        /// Reads stock_name through PackagedGetStocksItem. That helper needs only the stock id, so
        /// this function has no date or trading floor argument.
        /// </summary>
        [ExcelFunction(HelpTopic = "133")]
        public static object GalnerelStockName([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "stock_name")),
                                        true);
        }

        #endregion

        #region UDF 134

        /// <summary>
        /// Reads the cfi field of the stock item. It is a text field, so no converter is passed.
        /// </summary>
        [ExcelFunction(HelpTopic = "134")]
        public static object GalnerelStockCFI([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "cfi")),
                                        true);
        }

        #endregion

        #region UDF 135

        /// <summary>
        /// Reads the wkn field of the stock item as text.
        /// </summary>
        [ExcelFunction(HelpTopic = "135")]
        public static object GalnerelStockWKN([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "wkn")),
                                        true);
        }

        #endregion

        #region UDF 136

        /// <summary>
        /// Reads the cusip field of the stock item as text.
        /// </summary>
        [ExcelFunction(HelpTopic = "136")]
        public static object GalnerelStockCUSIP([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "cusip")),
                                        true);
        }

        #endregion

        #region UDF 137

        /// <summary>
        /// Reads nominal_price from the stock item. It is one of two item fields, with free_float,
        /// that go through ConvertResultToDouble.
        /// </summary>
        [ExcelFunction(HelpTopic = "137")]
        public static object GalnerelStockNominal([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "nominal_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion
        #region UDF 138
        
        /// <summary>
        /// Reads emitents_country_name for the stock, unconverted.
        /// </summary>
        [ExcelFunction(HelpTopic = "138")]
        public static object GalnerelStockEmitentCountry([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "emitents_country_name")),
                                        true);
        }

        #endregion

        #region UDF 139

        /// <summary>
        /// Reads emitents_branch_name. The Excel name says Industry while the field says branch;
        /// both are kept as written.
        /// </summary>
        [ExcelFunction(HelpTopic = "139")]
        public static object GalnerelStockEmitentIndustry([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "emitents_branch_name")),
                                        true);
        }

        #endregion

        #region UDF 140

        /// <summary>
        /// Reads emitents_name from the stock item.
        /// </summary>
        [ExcelFunction(HelpTopic = "140")]
        public static object GalnerelStockEmitentName([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "emitents_name")),
                                        true);
        }

        #endregion

        #region UDF 141

        /// <summary>
        /// Reads emitents_inn. The Excel name uses TIN for the same value.
        /// </summary>
        [ExcelFunction(HelpTopic = "141")]
        public static object GalnerelStockEmitentTIN([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "emitents_inn")),
                                        true);
        }

        #endregion

        #region UDF 142

        /// <summary>
        /// Reads free_float as a double.
        /// </summary>
        [ExcelFunction(HelpTopic = "142")]
        public static object GalnerelStockFreeFloat([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "free_float"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 143
        /// <summary>
        /// Reads main_trading_ground_name, a text field of the stock item.
        /// </summary>
        [ExcelFunction(HelpTopic = "143")]
        public static object GalnerelStockMainTradingFloorName([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksItem(MethodBase.GetCurrentMethod().Name, stockId, "main_trading_ground_name")),
                                        true);
        }

        #endregion
        #endregion

        #region Table stock_dividends_ondate

        #region UDF 144

        /// <summary>
        /// Reads date_of_ex_dividend from stock_dividends_ondate for the given date. DateRule
        /// defaults to "PREV". The helper also maps null or empty to PREV and rejects anything but
        /// NA, PREV or FOLL.
        /// </summary>
        [ExcelFunction(HelpTopic = "144")]
        public static object GalnerelStockExdividendDate([ExcelArgument(Name = "StockID")] string stockId,
                                                       [ExcelArgument(Name = "Date")] string date,
                                                       [ExcelArgument(Name = "DateRule", Description = "optional")] string dateRule = "PREV")
        {
            // The dividend date result is converted to DateTime and formatted as a date cell, like
            // topic 130.
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockDividends
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, dateRule, "date_of_ex_dividend"),
                                                ConvertResultToDateTime, FormatCellAsDateTime),
                                        true);
        }

        #endregion

        #region UDF 145

        /// <summary>
        /// Same inputs and validation as topic 144, reading date_of_close_list_dividends.
        /// </summary>
        [ExcelFunction(HelpTopic = "145")]
        public static object GalnerelStockDividendCloseDate([ExcelArgument(Name = "StockID")] string stockId,
                                                          [ExcelArgument(Name = "Date")] string date,
                                                          [ExcelArgument(Name = "DateRule", Description = "optional")] string dateRule = "PREV")
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockDividends
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, dateRule,
                                                           "date_of_close_list_dividends"), ConvertResultToDateTime, FormatCellAsDateTime),
                                        true);
        }

        #endregion

        #region UDF 146

        /// <summary>
        /// Reads last_date_of_purchase through the dated dividend helper, as a date cell.
        /// </summary>
        [ExcelFunction(HelpTopic = "146")]
        public static object GalnerelStockLastDateOfPurchase([ExcelArgument(Name = "StockID")] string stockId,
                                                           [ExcelArgument(Name = "Date")] string date,
                                                           [ExcelArgument(Name = "DateRule", Description = "optional")] string dateRule = "PREV")
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockDividends
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, dateRule,
                                                           "last_date_of_purchase"), ConvertResultToDateTime, FormatCellAsDateTime),
                                        true);
        }

        #endregion
        #region UDF 147

        /// <summary>
        /// Reads the summ field as a double. It is the only dated dividend function without date
        /// conversion.
        /// </summary>
        [ExcelFunction(HelpTopic = "147")]
        public static object GalnerelStockDividendAmount([ExcelArgument(Name = "StockID")] string stockId,
                                                       [ExcelArgument(Name = "Date")] string date,
                                                       [ExcelArgument(Name = "DateRule", Description = "optional")] string dateRule = "PREV")
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockDividends
                                                          (MethodBase.GetCurrentMethod().Name, stockId, date, dateRule, "summ"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 148

        /// <summary>
        /// Takes only StockID, so overload resolution picks the three-argument
        /// PackagedGetStocksStockDividends. That overload sends no date or rule, and its cacheId is
        /// just the path and the trimmed id.
        /// </summary>
        [ExcelFunction(HelpTopic = "148")]
        public static object GalnerelStockDividendCurrency([ExcelArgument(Name = "StockID")] string stockId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockDividends
                                                          (MethodBase.GetCurrentMethod().Name, stockId, "currency_name")),
                                        true);
        }

        #endregion

        #endregion
        #region Table stock_tradings_realtime

        #region UDF 149

        /// <summary>
        /// Reads selling_quote from the realtime resource with no date. The cacheId depends only on
        /// field, stock and floor.
        /// </summary>
        [ExcelFunction(HelpTopic = "149")]
        public static object GalnerelStockOnlineAskPrice([ExcelArgument(Name = "StockID")] string stockId,
                                                       [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsRealtimeLast
                                                          (MethodBase.GetCurrentMethod().Name, stockId, tradingFloorId, "selling_quote"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion

        #region UDF 150

        /// <summary>
        /// Realtime counterpart of topic 121, reading buying_quote.
        /// </summary>
        [ExcelFunction(HelpTopic = "150")]
        public static object GalnerelStockOnlineBidPrice([ExcelArgument(Name = "StockID")] string stockId,
                                                       [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsRealtimeLast
                                                          (MethodBase.GetCurrentMethod().Name, stockId, tradingFloorId, "buying_quote"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion
        #region UDF 151

        /// <summary>
        /// Reads last_price from the realtime resource. The Excel name says ClosePrice, but the
        /// field requested is last_price.
        /// </summary>
        [ExcelFunction(HelpTopic = "151")]
        public static object GalnerelStockOnlineClosePrice([ExcelArgument(Name = "StockID")] string stockId,
                                                         [ExcelArgument(Name = "TradingFloorId")] int tradingFloorId)
        {
            return SendResultToExcel(
                                        RunRest(() => PackagedGetStocksStockTradingsRealtimeLast
                                                          (MethodBase.GetCurrentMethod().Name, stockId, tradingFloorId, "last_price"),
                                                ConvertResultToDouble),
                                        true);
        }

        #endregion
        #endregion

        #endregion
        #region Functions

        #region Stock trading parameters

        /// <summary>
        /// Checks and builds the request for a stock_tradings_full field. Inputs are the stock id,
        /// a date string and an integer trading floor id, which is passed on unchecked, so zero or
        /// negative values are sent as they are.
        /// </summary>
        private static RestFuncResult
            PackagedGetStocksStockTradingsFull(string callerName, string stockId, string date, int tradingFloorId, string udfField)
        {
            DateTime datetime;
            // The checks short-circuit left to right: whitespace stock id, then whitespace date,
            // then a date that fails TryParseAsDateTime after trimming. Any failure returns Error,
            // and datetime is assigned only when the parse is reached.
            if (string.IsNullOrWhiteSpace(stockId) || string.IsNullOrWhiteSpace(date) || !date.Trim().TryParseAsDateTime(out datetime))
            {
                return RestFuncResult.Error;
            }
            string dateParam;
            // The request and the cacheId carry the date as yyyy-MM-dd, not the caller's text. So
            // two different spellings that parse to the same day give the same parameters and key.
            datetime.TryDateFormat("yyyy-MM-dd", out dateParam);
            // The id is trimmed so that " ABC" and "ABC" produce identical requests and cacheIds.
            var    stockIdParam = stockId.Trim();
            // Parameter order is stock id, trading floor, date. CallRestPackageFunction receives
            // them positionally, so this order must not change.
            var    parameters   = new object[] {stockIdParam, tradingFloorId, dateParam};
            string postPath     = "stocks/stock_tradings_full/" + udfField;
            // Example: field last_price, id " ABC ", floor 2 gives
            // "stocks/stock_tradings_full/last_price;ABC;2;" followed by the yyyy-MM-dd date.
            var cacheId = string.Format("{0};{1};{2};{3}", postPath, stockIdParam, tradingFloorId, dateParam);
            return CallRestPackageFunction(callerName, postPath, parameters, cacheId);
        }

        /// <summary>
        /// Builds the stock_last_price request from the trimmed stock id and trading floor. Only an
        /// empty or whitespace id is rejected.
        /// </summary>
        private static RestFuncResult
            PackagedGetStocksStockLastPrice(string callerName, string stockId, int tradingFloorId, string udfField)
        {
            if (string.IsNullOrWhiteSpace(stockId))
            {
                return RestFuncResult.Error;
            }
            var    stockIdParam = stockId.Trim();
            var    parameters   = new object[] {stockIdParam, tradingFloorId};
            string postPath     = "stocks/stock_last_price/" + udfField;
            // Example: field currency_name, id "ABC", floor 3 gives
            // "stocks/stock_last_price/currency_name;ABC;3".
            string cacheId      = string.Format("{0};{1};{2}", postPath, stockIdParam, tradingFloorId);
            return CallRestPackageFunction(callerName, postPath, parameters, cacheId);
        }

        /// <summary>
        /// Builds the stock_trade_indicators request. Only the stock id is checked.
        /// </summary>
        private static RestFuncResult
            PackagedGetStocksStockTradeIndicators(string callerName, string stockId, int tradingFloorId, string udfField)
        {
            if (string.IsNullOrWhiteSpace(stockId))
            {
                return RestFuncResult.Error;
            }
            var    stockIdParam      = stockId.Trim();
            // joinStockInfoData is fixed at true and sent as the third parameter. Callers cannot
            // change it.
            bool   joinStockInfoData = true;
            var    parameters        = new object[] {stockIdParam, tradingFloorId, joinStockInfoData};
            string postPath          = "stocks/stock_trade_indicators/" + udfField;
            // The bool formats as "True". Field ticker, id "ABC", floor 2 gives
            // "stocks/stock_trade_indicators/ticker;ABC;2;True".
            string cacheId           = string.Format("{0};{1};{2};{3}", postPath, stockIdParam, tradingFloorId, joinStockInfoData);
            return CallRestPackageFunction(callerName, postPath, parameters, cacheId);
        }

        #endregion

        #region Stock common parameters

        /// <summary>
        /// Builds the stocks/item request from the trimmed id alone. Unlike the other helpers it is
        /// internal, so code elsewhere in the assembly can call it too.
        /// </summary>
        internal static RestFuncResult PackagedGetStocksItem(string callerName, string stockId, string udfField)
        {
            if (string.IsNullOrWhiteSpace(stockId))
            {
                return RestFuncResult.Error;
            }
            var    stockIdParam = stockId.Trim();
            var    parameters   = new object[] {stockIdParam};
            string postPath     = "stocks/item/" + udfField;
            // Example: field cfi, id " X1 " gives "stocks/item/cfi;X1".
            string cacheId      = postPath + ";" + stockIdParam;
            return CallRestPackageFunction(callerName, postPath, parameters, cacheId);
        }

        #endregion

        #region Stock dividends parameters

        /// <summary>
        /// This dividend overload has no date or rule. It sends only the trimmed id to the same
        /// stock_dividends_ondate path the dated overload uses.
        /// </summary>
        private static RestFuncResult PackagedGetStocksStockDividends(string callerName, string stockId, string udfField)
        {
            if (string.IsNullOrWhiteSpace(stockId))
            {
                return RestFuncResult.Error;
            }
            var    stockIdParam = stockId.Trim();
            var    parameters   = new object[] {stockIdParam};
            string postPath     = "stocks/stock_dividends_ondate/" + udfField;
            // The key has no date part, so it differs from every key of the dated overload even
            // for the same field and stock.
            string cacheId      = postPath + ";" + stockIdParam;
            return CallRestPackageFunction(callerName, postPath, parameters, cacheId);
        }

        /// <summary>
        /// The dated dividend overload checks the id and date the same way as the
        /// stock_tradings_full helper, then also checks the date rule.
        /// </summary>
        private static RestFuncResult
            PackagedGetStocksStockDividends(string callerName, string stockId, string date, string dateRule, string udfField)
        {
            DateTime datetime;
            if (string.IsNullOrWhiteSpace(stockId) || string.IsNullOrWhiteSpace(date) || !date.Trim().TryParseAsDateTime(out datetime))
            {
                return RestFuncResult.Error;
            }
            string dateParam;
            datetime.TryDateFormat("yyyy-MM-dd", out dateParam);
            // A null or empty rule becomes PREV. Otherwise the rule is trimmed and upper-cased, so
            // "foll " becomes "FOLL". A whitespace-only rule trims to an empty string and is
            // rejected by the next check.
            var    dateRuleParam = string.IsNullOrEmpty(dateRule) ? "PREV" : dateRule.Trim().ToUpper();
            // Only NA, PREV and FOLL pass. Any other rule returns Error before a request is built.
            if (dateRuleParam != "NA" && dateRuleParam != "PREV" && dateRuleParam != "FOLL")
            {
                return RestFuncResult.Error;
            }
            var    stockIdParam = stockId.Trim();
            // Parameter order is stock id, date, rule, and the cacheId repeats the same order
            // after the path.
            var    parameters   = new object[] {stockIdParam, dateParam, dateRuleParam};
            string postPath     = "stocks/stock_dividends_ondate/" + udfField;
            // Example: field summ, id "ABC", rule "prev" gives
            // "stocks/stock_dividends_ondate/summ;ABC;" followed by the yyyy-MM-dd date and
            // ";PREV".
            var cacheId = postPath + ";" + stockIdParam + ";" + dateParam + ";" + dateRuleParam;
            return CallRestPackageFunction(callerName, postPath, parameters, cacheId);
        }

        #endregion

        #region Stock realtime trading parameters

        /// <summary>
        /// Builds the realtime request on the stock_tradings_realtime_last_by_code path from the
        /// trimmed id and trading floor, with no date.
        /// </summary>
        private static RestFuncResult
            PackagedGetStocksStockTradingsRealtimeLast(string callerName, string stockId, int tradingFloorId, string udfField)
        {
            if (string.IsNullOrWhiteSpace(stockId))
            {
                return RestFuncResult.Error;
            }
            var    stockIdParam = stockId.Trim();
            var    parameters   = new object[] {stockIdParam, tradingFloorId};
            string postPath     = "stocks/stock_tradings_realtime_last_by_code/" + udfField;
            // Same key layout as stock_last_price. The path prefix alone keeps, for example,
            // selling_quote here apart from the other resources.
            string cacheId      = string.Format("{0};{1};{2}", postPath, stockIdParam, tradingFloorId);
            return CallRestPackageFunction(callerName, postPath, parameters, cacheId);
        }

        #endregion

        #endregion
    }
}
