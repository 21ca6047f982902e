/*
 * Checks every function of the stocks group against a table of formula templates. Each template
 * comes with its answer for stock A on floor 4 and stock B on floor 1. The first test calculates
 * all templates for both stocks together and compares the texts. It then uses reflection to check
 * that the table names exactly the group's declared public static methods, so a function added
 * without a row fails. Other tests cover date forms, the dividend date rule, and the trading
 * floor, which is sent as given with no default when omitted.
 */
using System.Linq;
using System.Reflection;
using ObneRen.Groups;
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>Stocks: trading figures, last price, indicators, stock data, dividends and realtime quotes.</summary>
    [Collection("Excel")]
    public class StocksTests
    {
        /// <summary>
        /// The codes go into the templates at {0}, and the floor numbers at {1}.
        /// </summary>
        private const string A = "RU000A0JP5V6", B = "RU000A0DKVS5";
        private readonly ExcelFixture _excel;

        public StocksTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        /// <summary>Each function with {0} for the stock and {1} for the floor; its answer for A on floor 4 and B on floor 1.</summary>
        private static readonly string[][] Functions =
        {
            new[] { "GalnerelStockLastPrice(\"{0}\",\"15.03.2024\",{1})", "173.85", "0.885" },
            new[] { "GalnerelStockBidPrice(\"{0}\",\"15.03.2024\",{1})", "173.8", "0.8832" },
            new[] { "GalnerelStockAskPrice(\"{0}\",\"15.03.2024\",{1})", "173.9", "0.8861" },
            new[] { "GalnerelStockAvgPrice(\"{0}\",\"15.03.2024\",{1})", "173.02", "0.8826" },
            new[] { "GalnerelStockTradingVolume(\"{0}\",\"15.03.2024\",{1})", "2107715200", "4120300" },
            new[] { "GalnerelStockDealsNumber(\"{0}\",\"15.03.2024\",{1})", "45877", "87" },
            new[] { "GalnerelStockLegalClose(\"{0}\",\"15.03.2024\",{1})", "173.8", "0.885" },
            new[] { "GalnerelStockCapitalization(\"{0}\",\"15.03.2024\",{1})", "418670000000", "96468000000" },
            new[] { "GalnerelStockCapitalizationUSD(\"{0}\",\"15.03.2024\",{1})", "4572410000", "1053560000" },
            new[] { "GalnerelStockChange1D(\"{0}\",\"15.03.2024\",{1})", "0.0149", "-0.0079" },
            new[] { "GalnerelStockChange30D(\"{0}\",\"15.03.2024\",{1})", "0.0421", "-0.0203" },
            new[] { "GalnerelStockChange365D(\"{0}\",\"15.03.2024\",{1})", "0.1947", "0.0741" },
            new[] { "GalnerelStockMarketPrice3(\"{0}\",\"15.03.2024\",{1})", "173.4", "0.8841" },
            new[] { "GalnerelStockMaxPrice(\"{0}\",\"15.03.2024\",{1})", "174.5", "0.8905" },
            new[] { "GalnerelStockMinPrice(\"{0}\",\"15.03.2024\",{1})", "171.1", "0.878" },
            new[] { "GalnerelStockOpenPrice(\"{0}\",\"15.03.2024\",{1})", "171.3", "0.8901" },
            new[] { "GalnerelStockCurrency(\"{0}\",{1})", "RUB", "RUB" },
            new[] { "GalnerelStockLastTradingDate(\"{0}\",{1})", "03/15/2024", "03/15/2024" },
            new[] { "GalnerelStockTicker(\"{0}\",{1})", "SVNF", "ENST" },
            new[] { "GalnerelBetaCoefficient(\"{0}\",{1})", "0.87", "1.18" },
            new[] { "GalnerelStockName(\"{0}\")", "Северная Нефть ао", "ЭнергоСеть ао" },
            new[] { "GalnerelStockCFI(\"{0}\")", "ESVUFR", "ESVXFR" },
            new[] { "GalnerelStockWKN(\"{0}\")", "A0JP5V", "A0DKVS" },
            new[] { "GalnerelStockCUSIP(\"{0}\")", "X8423PAB1", "Нет данных" },
            new[] { "GalnerelStockNominal(\"{0}\")", "0.025", "1" },
            new[] { "GalnerelStockEmitentCountry(\"{0}\")", "Россия", "Россия" },
            new[] { "GalnerelStockEmitentIndustry(\"{0}\")", "Нефтегазовая отрасль", "Электроэнергетика" },
            new[] { "GalnerelStockEmitentName(\"{0}\")", "ПАО \"Северная Нефть\"", "ПАО \"ЭнергоСеть\"" },
            new[] { "GalnerelStockEmitentTIN(\"{0}\")", "7708123456", "6671234560" },
            new[] { "GalnerelStockFreeFloat(\"{0}\")", "31.5", "17.8" },
            new[] { "GalnerelStockMainTradingFloorName(\"{0}\")", "Биржа А", "Биржа А" },
            new[] { "GalnerelStockExdividendDate(\"{0}\",\"2024-03-15\",\"PREV\")", "07/10/2023", "05/18/2023" },
            new[] { "GalnerelStockDividendCloseDate(\"{0}\",\"2024-03-15\",\"FOLL\")", "07/16/2024", "05/20/2024" },
            new[] { "GalnerelStockLastDateOfPurchase(\"{0}\",\"2024-03-15\",\"FOLL\")", "07/15/2024", "05/17/2024" },
            new[] { "GalnerelStockDividendAmount(\"{0}\",\"2024-03-15\",\"PREV\")", "12.4", "0.0412" },
            new[] { "GalnerelStockDividendAmount(\"{0}\",\"2024-03-15\",\"FOLL\")", "15.75", "0.0498" },
            new[] { "GalnerelStockDividendCurrency(\"{0}\")", "RUB", "RUB" },
            new[] { "GalnerelStockOnlineAskPrice(\"{0}\",{1})", "174.15", "0.8879" },
            new[] { "GalnerelStockOnlineBidPrice(\"{0}\",{1})", "174.05", "0.8851" },
            new[] { "GalnerelStockOnlineClosePrice(\"{0}\",{1})", "174.1", "0.8862" },
        };

        [Fact]
        public void EveryFunctionAnswersTheRowOfItsStockAndABlankOrUnknownStockDoesNot()
        {
            // All rows for A on floor 4 come first, then all rows for B on floor 1, so the
            // expected list is column 1 followed by column 2. Templates with no {1} ignore the
            // floor argument.
            var cells = _excel.Calc(Functions.Select(f => string.Format(f[0], A, 4))
                .Concat(Functions.Select(f => string.Format(f[0], B, 1))).ToArray());
            Assert.Equal(Functions.Select(f => f[1]).Concat(Functions.Select(f => f[2])), cells.Select(c => c.Text));
            // DeclaredOnly keeps inherited statics out of the list. The table's names pass through
            // Distinct because GalnerelStockDividendAmount has two rows, for PREV and FOLL.
            var group = typeof(FunctionsGroupStocks).GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly).Select(m => m.Name);
            Assert.Equal(group.OrderBy(n => n), Functions.Select(f => f[0].Substring(0, f[0].IndexOf('('))).Distinct().OrderBy(n => n));
            // Cell 9 is A's GalnerelStockChange1D, formatted as a percentage with two decimals.
            Assert.Equal("0.00%", cells[9].Format);

            // Rows 0, 16, 18, 20, 34, 36 and 37 are LastPrice, Currency, Ticker, Name,
            // DividendAmount, DividendCurrency and OnlineAskPrice.
            var oneOfEachLookup = new[] { 0, 16, 18, 20, 34, 36, 37 }.Select(i => Functions[i][0]).ToArray();
            // A code of one space answers #VALUE! on each; an unknown code answers the no-data
            // text.
            Assert.All(_excel.Values(oneOfEachLookup.Select(f => string.Format(f, " ", 4)).ToArray()), text => Assert.Equal("#VALUE!", text));
            Assert.All(_excel.Values(oneOfEachLookup.Select(f => string.Format(f, "RU000A0ZZZZ9", 4)).ToArray()), text => Assert.Equal("Нет данных", text));
        }

        [Fact]
        public void DateIsReadInItsUsualFormsAndAsASerialNumberAndOtherTextAnswersValueError()
        {
            var prices = _excel.Values(
                $"GalnerelStockLastPrice(\"{A}\",\"2024-03-14\",4)",
                $"GalnerelStockLastPrice(\"{A}\",\" 2024-03-15 \",4)",
                $"GalnerelStockLastPrice(\"{A}\",45366,4)",
                $"GalnerelStockLastPrice(\"{A}\",\"15/03/2024\",4)",
                $"GalnerelStockLastPrice(\"{A}\",\"2024-03-16\",4)",
                $"GalnerelStockLastPrice(\"{A}\",\"March 15\",4)",
                $"GalnerelStockLastPrice(\"{A}\",,4)",
                $"GalnerelStockDividendAmount(\"{A}\",\"2024-13-01\")");
            // 2024-03-14 gives 171.3. The padded date, the serial 45366 and "15/03/2024" all give
            // the same 173.85 as the 15 March row in the table. 2024-03-16 has no data. "March
            // 15", a blank date and month 13 are errors.
            Assert.Equal(new[] { "171.3", "173.85", "173.85", "173.85", "Нет данных", "#VALUE!", "#VALUE!", "#VALUE!" }, prices);
        }

        [Fact]
        public void DividendRuleDefaultsToPrevIgnoresCaseAndSpacesAndNaTakesOnlyThatDate()
        {
            var amounts = _excel.Values(
                $"GalnerelStockDividendAmount(\"{A}\",\"2024-03-15\",)",
                $"GalnerelStockDividendAmount(\"{A}\",\"2024-03-15\",\" foll \")",
                $"GalnerelStockDividendAmount(\"{A}\",\"2024-03-15\",\"NA\")",
                $"GalnerelStockDividendAmount(\"{A}\",\"2024-07-16\",\"na\")",
                $"GalnerelStockDividendAmount(\"{A}\",\"2024-03-15\",\"NEXT\")",
                $"GalnerelStockDividendAmount(\"{A}\",\"2024-03-15\",\"  \")");
            // An omitted rule acts as PREV and gives 12.4, and padded lower-case " foll " gives
            // 15.75. NA finds nothing on 2024-03-15 but gives 15.75 on 2024-07-16. NEXT and a rule
            // of only spaces are errors, unlike an omitted rule.
            Assert.Equal(new[] { "12.4", "15.75", "Нет данных", "15.75", "#VALUE!", "#VALUE!" }, amounts);
        }

        [Fact]
        public void FloorIsSentAsGivenAndAnOmittedOneIsNotTheDefaultFloor()
        {
            // Floor 4 and floor 1 answer different rows: 173.85 against 173.6 for the last price,
            // and 0.87 against 0.91 for beta.
            Assert.Equal(new[] { "173.85", "174.1", "0.87" }, _excel.Values(
                $"GalnerelStockLastPrice(\"{A}\",\"2024-03-15\",4)", $"GalnerelStockOnlineClosePrice(\"{A}\",4)", $"GalnerelBetaCoefficient(\"{A}\",4)"));
            Assert.Equal(new[] { "173.6", "174", "0.91" }, _excel.Values(
                $"GalnerelStockLastPrice(\"{A}\",\"2024-03-15\",1)", $"GalnerelStockOnlineClosePrice(\"{A}\",1)", $"GalnerelBetaCoefficient(\"{A}\",1)"));
            // An omitted floor answers no data instead of either floor's figure.
            Assert.Equal(new[] { "Нет данных", "Нет данных" }, _excel.Values(
                $"GalnerelStockLastPrice(\"{A}\",\"2024-03-15\",)", $"GalnerelStockTicker(\"{A}\",)"));
        }
    }
}
