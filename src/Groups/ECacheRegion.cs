/*
 * Lists the categories whose names prefix cache keys as "category/key", so equal keys in different
 * categories stay separate entries.
 */
namespace ObneRen.Groups
{
    /// <summary>
    /// Список поддерживаемых вариантов категорий кэширования
    /// </summary>
    public enum ECacheRegion
    {
        BondByRelCleanPrice,
        BondsCleanPriceCalcYTM,
        BondsCleanPriceCalcYTP,
        BondFind,
        BondPropsOnDate,
        BondPropsCurrent,
        BondTsq,
        BondTsqRt,
        Emitents,
        Emissions,
        ETF,
        ETFShareClass,
        FinReports,
        IndexInfo,
        IndexMeasure,
        IndexValue,
        MutualFundsQuotesOnDate,
        StockTradingsFull,
        StockLastPrice,
        StockTradeIndicators,
        StockFindItem,
        TradingGrounds,
        /// <summary>
        /// Default category when a caller names none; its name still prefixes the key.
        /// </summary>
        WithoutRegion
    }
}
