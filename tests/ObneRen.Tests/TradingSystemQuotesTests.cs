/*
 * Exercises the add-in's bond quote worksheet functions by building formula text with F,
 * evaluating it through the shared ExcelFixture, and comparing cell text, raw values, number
 * formats and the captured log. Most formulas take the bond and date first, then an optional
 * floor, then a period or curve selector. Collection("Excel") places these tests in one xUnit
 * collection, so they do not run in parallel with other tests in it.
 */
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>Bond trading-system quotes (FunctionsGroupTradingSystemQuotes) through the Excel stand-in.</summary>
    [Collection("Excel")]
    public class TradingSystemQuotesTests
    {
        /// <summary>
        /// Each literal carries its own double quotes so it can be spliced straight into formula
        /// text as a string argument.
        /// </summary>
        private const string Bond = "\"RU000A0JX0J2\"", Bond2 = "\"RU000A105C44\"", Day = "\"2024-03-15\"";
        private readonly ExcelFixture _excel;

        public TradingSystemQuotesTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        /// <summary>
        /// F("X", "a", "b") yields "X(a,b)"; passing "" leaves an empty slot, as in "X(a,b,,2)", so
        /// the floor is omitted while a later argument is still given.
        /// </summary>
        private static string F(string function, params string[] args) => function + "(" + string.Join(",", args) + ")";

        [Fact]
        public void QuotesTurnoverOnlineAndCouponFunctionsAnswerTheRowsOfTheirBondFloorAndDate()
        {
            var cells = _excel.Calc(
                F("GalnerelAskPrice", Bond, Day),
                F("GalnerelBidYTM", Bond2, Day, "1"),
                F("GalnerelDealsNumber", Bond2, Day, "", "2"),
                F("GalnerelOnlineIndicativePrice", Bond2, "1"),
                F("GalnerelCouponNumber", Bond2, "45366"),
                F("GalnerelCouponDate", Bond, Day),
                F("GalnerelFRNDM", Bond, Day));
            // Texts are compared in call order, then the formats of the first three cells: plain
            // General for the ask price, a percent format for the yield and an integer format for
            // the deal count.
            Assert.Equal(new[] { "80.45", "0.1524", "118", "90.26", "4", "08/26/2024", "91.26" }, cells.ConvertAll(c => c.Text));
            Assert.Equal(new[] { "General", "0.00%", "0" }, new[] { cells[0].Format, cells[1].Format, cells[2].Format });
        }

        [Fact]
        public void PeriodPicksTheDailyQuoteOrTheTurnoverMetricAndAnUnknownPeriodIsValueError()
        {
            // An omitted period and period 1 both give the daily count 37, periods 2 to 4 give
            // wider figures, and 5 is outside the accepted range.
            Assert.Equal(new[] { "37", "37", "241", "1032", "2987", "#VALUE!" }, _excel.Values(
                F("GalnerelDealsNumber", Bond, Day),
                F("GalnerelDealsNumber", Bond, Day, "", "1"),
                F("GalnerelDealsNumber", Bond, Day, "", "2"),
                F("GalnerelDealsNumber", Bond, Day, "", "3"),
                F("GalnerelDealsNumber", Bond, Day, "", "4"),
                F("GalnerelDealsNumber", Bond, Day, "", "5")));
            // The mean has no daily figure: omitted means a week, Day is an error.
            Assert.Equal(new[] { "116", "#VALUE!", "103" }, _excel.Values(
                F("GalnerelMeanTradingVolume", Bond, Day),
                F("GalnerelMeanTradingVolume", Bond, Day, "", "1"),
                F("GalnerelMeanTradingVolume", Bond, Day, "", "3")));
        }

        [Fact]
        public void VolumesAreCutToWholeMillionsNotRounded()
        {
            // Rows: 125.83 a day, 3105.72 in 30 days, a mean of 98.6 over 90 days.
            var cells = _excel.Calc(
                F("GalnerelTradingVolume", Bond, Day),
                F("GalnerelTradingVolume", Bond, Day, "", "3"),
                F("GalnerelMeanTradingVolume", Bond, Day, "", "4"));
            // Values arrive as longs, and each is truncated: 125.83 becomes 125 and 98.6 becomes
            // 98, where rounding would give 126 and 99.
            Assert.Equal(new object[] { 125L, 3105L, 98L }, cells.ConvertAll(c => c.Value).ToArray());
            Assert.All(cells, c => Assert.Equal("0", c.Format));
        }

        [Fact]
        public void CalcToPicksTheZSpreadCurveAndAnUnknownCurveIsValueError()
        {
            // An omitted selector gives one curve, 1 and 2 give the others, and both 3 and -1 are
            // rejected.
            Assert.Equal(new[] { "87.46", "102.15", "64.9", "#VALUE!", "#VALUE!" }, _excel.Values(
                F("GalnerelZSpread", Bond, Day),
                F("GalnerelZSpread", Bond, Day, "", "1"),
                F("GalnerelZSpread", Bond, Day, "", "2"),
                F("GalnerelZSpread", Bond, Day, "", "3"),
                F("GalnerelZSpread", Bond, Day, "", "-1")));
        }

        [Fact]
        public void FloorBelowOneMeansTheDefaultFloorExceptForAdmittedAndMarketPrice()
        {
            // Floors 0 and -2 act like an omitted floor (80.45), while AdmittedPrice and
            // MarketPrice get #N/A without a real floor and need one given, as floor 4 shows.
            Assert.Equal(new[] { "80.45", "80.45", "80.45", "80.52", "812", "#N/A", "#N/A", "80.29" }, _excel.Values(
                F("GalnerelAskPrice", Bond, Day, "0"),
                F("GalnerelAskPrice", Bond, Day, "-2"),
                F("GalnerelAskPrice", Bond, Day, "4"),
                F("GalnerelAskPrice", Bond, Day, "1"),
                F("GalnerelTradingVolume", Bond, Day, "-1", "2"),
                F("GalnerelAdmittedPrice", Bond, Day),
                F("GalnerelMarketPrice", Bond, Day, "-1"),
                F("GalnerelAdmittedPrice", Bond, Day, "4")));
        }

        [Fact]
        public void RedemptionFloorAnswersNoDataWithoutAskingTheService()
        {
            // Floor 593 yields the no-data text for quotes, volumes and online prices alike.
            string log = _excel.LogDuring(() => Assert.Equal(new[] { "Нет данных", "Нет данных", "Нет данных" }, _excel.Values(
                F("GalnerelAskPrice", Bond, Day, "593"),
                F("GalnerelTradingVolume", Bond, Day, "593", "2"),
                F("GalnerelOnlineAskPrice", Bond, "593"))));
            // An empty package list from the captured log shows that no request was sent.
            Assert.Empty(Log.Packages(log));
        }

        [Fact]
        public void TradingFloorNameComesFromTheFetchedListOrItsCache()
        {
            // Clearing first makes the next call fetch the list, so the following call can be
            // served from the cache, which the log marker confirms.
            _excel.Session.MainAddIn.ClearCache();
            Assert.Equal("Биржа, основной режим торгов", _excel.Calc(F("GalnerelTradingFloorName", "1")).Text);
            string log = _excel.LogDuring(() => Assert.Equal("Внебиржевой рынок", _excel.Calc(F("GalnerelTradingFloorName", "4")).Text));
            Assert.Contains("Взято из кэша", log);
            // An id missing from the cached list goes the async way and gets the list's answer.
            Assert.Equal(new[] { "Нет данных", "#VALUE!" }, _excel.Values(F("GalnerelTradingFloorName", "2"), F("GalnerelTradingFloorName", "0")));
        }
    }
}
