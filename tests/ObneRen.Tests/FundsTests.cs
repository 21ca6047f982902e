/*
 * Checks the ETF and mutual fund functions by calculating pairs of formula and expected text
 * together in the shared Excel fixture. AssertAnswers splits the flat list into formulas and
 * expected texts and calculates all formulas in one call. A failure names the formula along with
 * both texts. The fund codes are quoted strings and Day carries its own leading comma, so formulas
 * are built by concatenation. The floor test also watches the log to show that a missing, zero or
 * negative floor is refused before any package request starts.
 */
using System.Linq;
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>ETFs and mutual funds: both groups ask the exchange_traded_funds operations of the data service.</summary>
    [Collection("Excel")]
    public class FundsTests
    {
        private const string Etf1 = "\"RU000A10ETF1\"", Etf2 = "\"RU000A10ETF2\"", Mf1 = "\"RU000A10MF01\"", Mf2 = "\"RU000A10MF02\"";
        /// <summary>
        /// For example, "GalnerelETFNAV(" + Etf1 + Day + ")" gives
        /// GalnerelETFNAV("RU000A10ETF1","2024-03-15").
        /// </summary>
        private const string Day = ",\"2024-03-15\"";
        private readonly ExcelFixture _excel;

        public FundsTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        /// <summary>Pairs of formula and expected text, calculated together.</summary>
        private void AssertAnswers(params string[] formulaAndText)
        {
            // Even positions are formulas and odd positions their texts. With an odd-length list
            // the last formula has no text, and indexing expected throws.
            var formulas = formulaAndText.Where((_, i) => i % 2 == 0).ToArray();
            var expected = formulaAndText.Where((_, i) => i % 2 == 1).ToList();
            // A single Values call calculates all formulas together.
            var actual = _excel.Values(formulas);
            for (int i = 0; i < formulas.Length; i++)
                Assert.True(expected[i] == actual[i], $"{formulas[i]}: expected {expected[i]}, got {actual[i]}");
        }

        [Fact]
        public void EtfFunctionsAnswerTheRowsOfTheirFund()
        {
            // Quote functions take floor 1, and dates come back as MM/dd/yyyy text. Etf2 shows USD
            // figures. An empty code answers #VALUE!, and an unknown code answers no data.
            AssertAnswers(
                "GalnerelETFNAV(" + Etf1 + Day + ")", "10530112000",
                "GalnerelETFNAVusd(" + Etf1 + Day + ")", "114990250.3",
                "GalnerelETFShare(" + Etf1 + Day + ")", "12.47",
                "GalnerelETFNAVCurrency(" + Etf1 + Day + ")", "RUB",
                "GalnerelETFHighPrice(" + Etf1 + Day + ",1)", "12.55",
                "GalnerelETFLastPrice(" + Etf1 + Day + ",1)", "12.49",
                "GalnerelETFLowPrice(" + Etf1 + Day + ",1)", "12.41",
                "GalnerelETFOpenPrice(" + Etf1 + Day + ",1)", "12.46",
                "GalnerelETFVolume(" + Etf1 + Day + ",1)", "1520700",
                "GalnerelETFQuoteCurrency(" + Etf1 + Day + ",1)", "RUB",
                "GalnerelETFInvestmentCategory(" + Etf1 + ")", "Акции",
                "GalnerelETFInvestorLocations(" + Etf1 + ")", "Россия",
                "GalnerelETFName(" + Etf1 + ")", "БПИФ Северный индекс акций",
                "GalnerelETFProvider(" + Etf1 + ")", "УК Северная Гавань",
                "GalnerelETFExdividendDate(" + Etf1 + Day + ")", "12/15/2023",
                "GalnerelETFRecordDate(" + Etf1 + Day + ")", "12/18/2023",
                "GalnerelETFPayableDate(" + Etf1 + Day + ")", "12/28/2023",
                "GalnerelETFDistributionAmount(" + Etf1 + Day + ")", "1.25",
                "GalnerelETFDistributionAmountCurrency(" + Etf1 + ")", "RUB",
                "GalnerelETFMainTradingFloorName(" + Etf1 + ")", "Центральная биржа",
                "GalnerelETFNAVCurrency(" + Etf2 + Day + ")", "USD",
                "GalnerelETFLastPrice(" + Etf2 + Day + ",1)", "1.033",
                "GalnerelETFName(" + Etf2 + ")", "БПИФ Мировые облигации",
                "GalnerelETFDistributionAmount(" + Etf2 + Day + ")", "0.035",
                "GalnerelETFDistributionAmountCurrency(" + Etf2 + ")", "USD",
                "GalnerelETFMainTradingFloorName(" + Etf2 + ")", "Восточная биржа",
                "GalnerelETFNAV(\"\"" + Day + ")", "#VALUE!",
                "GalnerelETFName(\"\")", "#VALUE!",
                "GalnerelETFName(\"RU000A10XXX9\")", "Нет данных");
            // The NAV cell holds a double, not text.
            Assert.IsType<double>(_excel.Calc("GalnerelETFNAV(" + Etf1 + Day + ")").Value);
        }

        [Fact]
        public void MutualFundFunctionsAnswerTheRowsOfTheirFund()
        {
            // Mf2's share is asked with a dd.MM.yyyy date, so that form is read as well.
            AssertAnswers(
                "GalnerelMutualFundNAV(" + Mf1 + Day + ")", "846900300",
                "GalnerelMutualFundNAVusd(" + Mf1 + Day + ")", "9248412.9",
                "GalnerelMutualFundShare(" + Mf1 + Day + ")", "3126.8",
                "GalnerelMutualFundNAVCurrency(" + Mf1 + Day + ")", "RUB",
                "GalnerelMutualFundHighPrice(" + Mf1 + Day + ",1)", "3130.4",
                "GalnerelMutualFundLastPrice(" + Mf1 + Day + ",1)", "3127.1",
                "GalnerelMutualFundLowPrice(" + Mf1 + Day + ",1)", "3115.9",
                "GalnerelMutualFundOpenPrice(" + Mf1 + Day + ",1)", "3118.2",
                "GalnerelMutualFundVolume(" + Mf1 + Day + ",1)", "412",
                "GalnerelMutualFundQuoteCurrency(" + Mf1 + Day + ",1)", "RUB",
                "GalnerelMutualFundInvestmentCategory(" + Mf1 + ")", "Смешанные инвестиции",
                "GalnerelMutualFundInvestorLocations(" + Mf1 + ")", "Россия",
                "GalnerelMutualFundName(" + Mf1 + ")", "ОПИФ Сбалансированный Вершина",
                "GalnerelMutualFundProvider(" + Mf1 + ")", "УК Вершина Капитал",
                "GalnerelMutualFundShare(" + Mf2 + ",\"15.03.2024\")", "1452.75",
                "GalnerelMutualFundLastPrice(" + Mf2 + Day + ",1)", "1452.8",
                "GalnerelMutualFundInvestmentCategory(" + Mf2 + ")", "Денежный рынок",
                "GalnerelMutualFundNAV(\"\"" + Day + ")", "#VALUE!",
                "GalnerelMutualFundName(\"\")", "#VALUE!",
                "GalnerelMutualFundLastPrice(\"RU000A10XXX9\"" + Day + ",1)", "Нет данных");
        }

        /// <summary>
        /// A dividend question takes the distribution on or before the date (PREV, also when the rule
        /// is left out or empty), on or after it (FOLL, any case and spacing), or on the date itself (NA).
        /// </summary>
        [Fact]
        public void DividendDateRulePicksThePreviousFollowingOrSameDayDistribution()
        {
            // On 2024-03-14, PREV and an omitted rule give the 12/15/2023 distribution, and "
            // foll" gives the 06/14/2024 one. NA answers 1.4 only on 2024-06-14 itself. PREV
            // before the first distribution and FOLL after the last have no data. LAST and month
            // 13 are errors.
            AssertAnswers(
                "GalnerelETFExdividendDate(" + Etf1 + ",\"2024-03-14\",)", "12/15/2023",
                "GalnerelETFExdividendDate(" + Etf1 + ",\"2024-03-14\",\"PREV\")", "12/15/2023",
                "GalnerelETFExdividendDate(" + Etf1 + ",\"2024-03-14\",\" foll\")", "06/14/2024",
                "GalnerelETFDistributionAmount(" + Etf1 + ",\"2024-06-14\",\"PREV\")", "1.4",
                "GalnerelETFDistributionAmount(" + Etf1 + ",\"2024-06-14\",\"NA\")", "1.4",
                "GalnerelETFDistributionAmount(" + Etf1 + ",\"2024-03-14\",\"NA\")", "Нет данных",
                "GalnerelETFPayableDate(" + Etf1 + ",\"2023-12-01\",\"PREV\")", "Нет данных",
                "GalnerelETFPayableDate(" + Etf1 + ",\"2024-07-01\",\"FOLL\")", "Нет данных",
                "GalnerelETFRecordDate(" + Etf1 + ",\"2024-03-14\",\"LAST\")", "#VALUE!",
                "GalnerelETFRecordDate(" + Etf1 + ",\"2024-13-01\")", "#VALUE!");
        }

        /// <summary>
        /// Quotes are kept per trading floor: another floor's row is never taken instead, and an
        /// omitted or zero floor is refused before any request (no default floor for funds).
        /// </summary>
        [Fact]
        public void QuotesAreKeptPerFloorWithoutFallback()
        {
            // Floor 4 answers its own rows, for example last price 12.5 against floor 1's 12.49.
            // Where floor 4 has no row, as on 2024-03-14 or for Mf1, the answer is no data rather
            // than another floor's figure.
            AssertAnswers(
                "GalnerelETFLastPrice(" + Etf1 + Day + ",4)", "12.5",
                "GalnerelETFVolume(" + Etf1 + Day + ",4)", "310400",
                "GalnerelETFQuoteCurrency(" + Etf2 + Day + ",4)", "USD",
                "GalnerelETFLastPrice(" + Etf1 + ",\"2024-03-14\",4)", "Нет данных",
                "GalnerelMutualFundLastPrice(" + Mf1 + Day + ",4)", "Нет данных");
            // An omitted floor, 0 and -1 all answer #VALUE!, for ETFs and mutual funds alike.
            var log = _excel.LogDuring(() => AssertAnswers(
                "GalnerelETFLastPrice(" + Etf1 + Day + ",)", "#VALUE!",
                "GalnerelETFOpenPrice(" + Etf1 + Day + ",0)", "#VALUE!",
                "GalnerelMutualFundLastPrice(" + Mf1 + Day + ",)", "#VALUE!",
                "GalnerelMutualFundHighPrice(" + Mf1 + Day + ",-1)", "#VALUE!"));
            // No package request starts while these four formulas calculate.
            Assert.DoesNotContain("PackageRequest Start", log);
        }
    }
}
