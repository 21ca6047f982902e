/*
 * Gives each price type a fixed integer code, counting up by one from 1 in the order the members
 * are declared.
 */
namespace ObneRen.Groups
{
    /// <summary>
    /// Коды типов цен для bondcalc/tsq_last_measures.
    /// </summary>
    public enum TsqLastMeasuresPriceTypes
    {
        /// <summary>
        /// The members after this one take the next codes in turn, so OfferPrice is 2 and
        /// AdmittedQuote is 11; inserting or reordering members shifts those codes.
        /// </summary>
        BuyPrice = 1,
        OfferPrice,
        OpenPrice,
        ClosePrice,
        Indicative,
        LastPrice,
        MinPrice,
        MaxPrice,
        AveragePrice,
        MarketPrice,
        AdmittedQuote
    }
}
