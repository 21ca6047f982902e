/*
 * Holds the fixed field-name lists that loaders pass to PrepareData or PrepareDataETF. The lists
 * decide which entries of a response reach the cached dictionary. Each list is a static readonly
 * reference shared by every call. The names must match the field strings the worksheet functions
 * ask for, such as "nav" and "nav_usd" for ETF NAV. For PrepareDataETF, each name may appear only
 * once in a list, because it is added with Dictionary.Add.
 */
using System.Collections.Generic;

namespace ObneRen.Groups
{
    static class RequestFields
    {
        #region BondsFind
        internal static readonly List<string> LIST_FIELDS_BONDS_FIND = new List<string>
        {
            "emission_id"
        };
        #endregion
        #region VELVEVIK functions
        /// <summary>
        /// This list and LIST_FIELDS_BY_YELD_TO_OFFERT_EFF hold the same single name.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_BY_YELD_TO_MATURITY_EFF = new List<string>()
        {
            "CleanPricePercent"
        };

        internal static readonly List<string> LIST_FIELDS_BY_YELD_TO_OFFERT_EFF = new List<string>()
        {
            "CleanPricePercent"
        };
        #endregion


        #region Parameters for UDF literal
        internal static readonly List<string> LIST_FIELDS_EMISSIONS_NONQUOT_DIACHRONIC_PROPS = new List<string>
        {
            "outstanding_nominal_price"
        };

        internal static readonly List<string> LIST_FIELDS_EMITENTS = new List<string>
        {
            "emitent_inn", "emitent_lei", "ogrn", "country_name", "branch_name", "full_name", "type_name"
        };

        /// <summary>
        /// Passed by RestGetIndexInfo. GalnerelIndexMeasure, GalnerelPreviousIndexValue,
        /// GalnerelIndexDate and GalnerelPreviousIndexDate each read one of these four names.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_INDEX_INFO = new List<string>
        {
            "actual_date", "measure_id", "prev_date", "prev_value"
        };

        /// <summary>
        /// Its one entry equals the udfField passed by GalnerelIndexValue.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_INDEX_VALUE = new List<string>()
        {
            "GalnerelIndexValue"
        };

        /// <summary>
        /// Like LIST_FIELDS_INDEX_VALUE, these entries are function-style names rather than the
        /// lower-case response keys used in the ETF and index info lists.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_UDF_BOND_PROPS_CURRENT = new List<string>
        {
            "GalnerelCurrency", "GalnerelPaymentsNumber", "GalnerelMaturityDate", "GalnerelCallDate", "GalnerelPutDate", "GalnerelCurrentCuponRate", "GalnerelNominal", "GalnerelOutstandingPrincipalAmount", "GalnerelPlacedVolumeNew", "GalnerelOutstandingFaceValueAmount", "GalnerelBondName", "GalnerelDateOfEndPlacing", "GalnerelDateOfStartPlacing", "GalnerelIssueRatingsACRA", "GalnerelIssueRatingsExpertRA"
        };

        internal static readonly List<string> LIST_FIELDS_UDF_BOND_PROPS_ON_DATE = new List<string>
        {
            "GalnerelACI", "GalnerelPreviousCouponDate", "GalnerelCouponDate", "GalnerelPreviousCouponSum", "GalnerelCouponSum", "GalnerelPreviousCouponRate", "GalnerelCouponRate", "GalnerelPreviousAmortizationDate", "GalnerelPreviousAmortizationSum", "GalnerelNextAmortizationSum", "GalnerelNextAmortizationDate"
        };

        internal static readonly List<string> LIST_FIELDS_UDF_BOND_TSQ = new List<string>
        {
            "GalnerelAdmittedPrice", "GalnerelAskPrice", "GalnerelAskYTP", "GalnerelAskYTM", "GalnerelAvgPrice", "GalnerelBidPrice", "GalnerelBidYTP", "GalnerelBidYTM", "GalnerelClosePrice", "GalnerelCloseYTP", "GalnerelCloseYTM", "GalnerelDealsNumber", "GalnerelDuration", "GalnerelDurationToCallPut", "GalnerelIndicativeCY", "GalnerelIndicativePrice", "GalnerelIndicativePriceYTP", "GalnerelIndicativePriceYTM", "GalnerelLastPrice", "GalnerelLastYTP", "GalnerelLastYTM", "GalnerelMarketPrice", "GalnerelMaxPrice", "GalnerelMinPrice", "GalnerelOpenPrice", "GalnerelTradingVolume"
        };

        internal static readonly List<string> LIST_FIELDS_UDF_BOND_TSQ_RT = new List<string>()
       {
           "buying_quote", "indicative_price", "indicative_yield", "selling_quote", "ytm_bid", "ytm_offer", "yto_bid", "yto_offer"
       };

        internal static readonly List<string> LIST_FIELDS_UDF_BY_REL_CLEAN_PRICE = new List<string>()
        {
            "CY", "YTMeff", "YTMnom", "YTOeff", "YTOnom", "DurationToMaturityDays", "DurationToPutCallDays", "ACI", "OutstandingNominal", "ConvexityToMaturity", "ConvexityToPutCall", "GSpread", "TSpread", "ZSpreadSwap", "ZSpreadGCurve", "PVBPToMaturity", "PVBPToPutCall", "ModifiedDurationToMaturity", "ModifiedDurationToPutCall"
        };

        /// <summary>
        /// Passed to PrepareDataETF for UdfNav responses. A row without nav_usd still yields a
        /// nav_usd key holding an empty string.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_UDF_ETF_NAV = new List<string>
        {
            "nav", "nav_usd"
        };

        /// <summary>
        /// Field names for the quotes request: GalnerelETFLastPrice reads close and
        /// GalnerelETFVolume reads volume.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_UDF_ETF_QUOTES = new List<string>
        {
            "close", "volume"
        };

        /// <summary>
        /// Each of the four ETF text functions reads one of these names. Lookups go by name, so the
        /// order here does not matter.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_UDF_ETF_SHARE_CLASS_INFORMATION = new List<string>
        {
            "amc_name", "geography_investment_name", "name", "investment_object_name"
        };

        /// <summary>
        /// pay serves GalnerelMutualFundShare and sca serves GalnerelMutualFundNAV.
        /// </summary>
        internal static readonly List<string> LIST_FIELDS_UDF_MUTUAL_FUNDS_QUOTES_ON_DATE = new List<string>
        {
            "pay", "sca"
        };

        //UDF Stock
        internal static readonly List<string> LIST_FIELDS_UDF_STOCK_FIND_ITEM = new List<string>
        {
            "stock_name"
        };

        internal static readonly List<string> LIST_FIELDS_UDF_STOCK_LAST_PRICE = new List<string>
        {
            "currency_name"
        };

        internal static readonly List<string> LIST_FIELDS_UDF_STOCK_TRADINGS_FULL = new List<string>
        {
            "last_price", "buying_quote", "selling_quote", "avar_price", "overturn", "agreement_number", "currency_name"
        };
        #endregion
    }
}
