/*
 * Checks the bond-parameter worksheet functions end to end through the shared Excel fixture.
 * Formulas are calculated in the session, and the tests read the cell texts, values and formats.
 * They also read the add-in's log for the packages of operations sent to the data service. Tests
 * that count packages clear the main add-in's cache first, so that a request is really sent. They
 * then read the log text that LogDuring returns for the action.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>The bond parameters (FunctionsGroupBonds) through the package path and the data service stand-in.</summary>
    [Collection("Excel")]
    public class BondsTests
    {
        /// <summary>
        /// Offer and Plain hold ISINs with their quotes, ready to put into a formula. NoData is the
        /// text a function answers when the service has no value.
        /// </summary>
        private const string Offer = "\"RU000A0JX0J2\"", Plain = "\"RU000A105C44\"", NoData = "Нет данных";
        private readonly ExcelFixture _excel;

        public BondsTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        [Fact]
        public void FunctionsAnswerTheirRowsConvertedWithTheCellFormat()
        {
            // All sixteen formulas go through one Calculate call. The empty and blank codes give
            // #VALUE!, while the unknown XS bond and the date 2024-05-18 give NoData.
            var cells = _excel.Calc(
                $"GalnerelMaturityDate({Offer})", $"GalnerelPutDate({Offer})", $"GalnerelAmount({Plain})",
                $"GalnerelMargin({Plain})", $"GalnerelCurrentCouponRate({Plain})", $"GalnerelBondName({Plain})",
                $"GalnerelAmortizedBonds({Offer})", $"GalnerelIssueRating({Offer},2,3)",
                $"GalnerelBondLastPriceDate({Offer},1)", $"GalnerelMarketPrice2({Plain},45429,4)",
                $"GalnerelBondTradingFloorPriority({Plain},\"17.05.2024\")", $"GalnerelBondTradingFloorsAll({Offer},\"2024-05-17\")",
                "GalnerelNominal(\"\")", "GalnerelGSpread(\" \",\"2024-05-17\",4)", "GalnerelIssueForecast(\"XS0000000000\",1,1)",
                $"GalnerelBondTradingFloorsAll({Offer},\"2024-05-18\")");
            // Dates come back as text such as 02/20/2031, since FormatValue would print a double
            // as plain digits.
            Assert.Equal(new[]
            {
                "02/20/2031", "02/24/2028", "3000000000", "0", "11.7", "СтальИнвест БО-02", "Да", "ruAAA",
                "05/14/2024", "101.2", "1", "4,1", "#VALUE!", "#VALUE!", NoData, NoData
            }, cells.Select(c => c.Text));
            // The values are checked as well as the texts, so the coupon rate and the floor
            // priority must answer numbers, not text.
            Assert.Equal(11.7, cells[4].Value);
            Assert.Equal(1, cells[10].Value);
            // The formats are read back from NumberFormatLocal of each calling cell. The amount
            // cell gets 0 and the margin cell 0.00%, while the maturity date cell keeps General.
            Assert.Equal(("General", "0", "0.00%"), (cells[0].Format, cells[2].Format, cells[3].Format));
        }

        [Fact]
        public void CellsCalculatedTogetherGoInOnePackage()
        {
            // The package thread wakes every 250 ms: a wake between two cells may split one
            // calculation, so a few tries are allowed.
            string log = null;
            // Each try clears the cache so that all three values are really requested. The loop
            // stops at the first try whose log holds exactly one package.
            for (int attempt = 0; attempt < 3 && (log == null || Log.Packages(log).Count != 1); attempt++)
            {
                _excel.Session.MainAddIn.ClearCache();
                log = _excel.LogDuring(() => Assert.Equal(new[] { "DBFSFR", "DBFUFB", "Act/365" },
                    _excel.Values($"GalnerelCFI({Offer})", $"GalnerelCFI({Plain})", $"GalnerelDayCountFraction({Offer})")));
            }
            Assert.Equal(1, Log.Packages(log).Count);
            // The log states the package size in Russian; here it must be three operations.
            Assert.Contains("пакет из 3 операций", log);
        }

        [Fact]
        public void ClearCacheMakesTheNextCallAskTheServiceAgain()
        {
            var formula = $"GalnerelStatusName({Plain})";
            _excel.Calc(formula);
            // The first Calc fills the cache, so repeating the formula sends no package. After
            // ClearCache, the same formula sends a package of one operation.
            Assert.Empty(Log.Packages(_excel.LogDuring(() => Assert.Equal("В обращении", _excel.Calc(formula).Text))));
            _excel.Session.MainAddIn.ClearCache();
            var log = _excel.LogDuring(() => Assert.Equal("В обращении", _excel.Calc(formula).Text));
            Assert.Contains("пакет из 1 операций", log);
        }

        [Fact]
        public void AFailedAnswerIsAskedAgainAndTheFreshAnswerShown()
        {
            // While the data service stand-in cannot write its log, its package fails: the cell shows the
            // server error, and the next calculation waits for the fresh answer instead of the failed one.
            var formula = $"GalnerelBondName({Offer})";
            var log = _excel.Session.MainAddIn.LogFilePath;
            _excel.Session.MainAddIn.ClearCache();
            // A directory is put where the log file was. It is removed before the file is moved
            // back, since the path must be free for File.Move.
            File.Move(log, log + ".moved");
            Directory.CreateDirectory(log);
            try
            {
                Assert.Equal("Ошибка сервера", _excel.Calc(formula).Text);
            }
            finally
            {
                Directory.Delete(log);
                File.Move(log + ".moved", log);
            }
            Assert.Equal("ГазПромФин 001Р-05", _excel.Calc(formula).Text);
        }

        [Fact]
        public void PriceTypeNamesAndCodesPickTheRowOfTheirCode()
        {
            // Names match whatever their case and surrounding spaces, and a code may be given as
            // text, so "bid" and " 1 " pick the same row. An unknown name and a blank both give
            // #VALUE!.
            Assert.Equal(new[] { "05/17/2024", "05/17/2024", "05/16/2024", "05/16/2024", "05/15/2024", "#VALUE!", "#VALUE!" },
                _excel.Values($"GalnerelBondLastPriceDate({Offer},4,)", $"GalnerelBondLastPriceDate({Offer},4,\"Indicative\")",
                    $"GalnerelBondLastPriceDate({Offer},4,\"bid\")", $"GalnerelBondLastPriceDate({Offer},4,\" 1 \")",
                    $"GalnerelBondLastPriceDate({Offer},4,\" ASK \")", $"GalnerelBondLastPriceDate({Offer},4,\"spread\")",
                    $"GalnerelBondLastPriceDate({Offer},4,\" \")"));
            // A name and its code make one operation: one package of one operation, per fresh bond.
            var names = new[] { "bid", "ask", "open", "close", "indicative", "last", "min", "max", "average", "market", "admitted" };
            for (int code = 1; code <= names.Length; code++)
            {
                // Each code uses a new bond, XS0000000001 to XS0000000011, so nothing is cached
                // and the package comes from this pair alone. The name doubles as the failure
                // message.
                string bond = $"\"XS00000000{code:00}\"";
                var log = _excel.LogDuring(() => _excel.Values($"GalnerelBondLastPriceDate({bond},4,\"{names[code - 1]}\")", $"GalnerelBondLastPriceDate({bond},4,{code})"));
                Assert.True(log.Contains("пакет из 1 операций"), names[code - 1]);
            }
        }

        [Fact]
        public void Floor593AnswersNoDataWithoutARequestAndFloorsBelowOneMeanFour()
        {
            // Floor 593 answers NoData without any package in the log. For this bond, floors 0 and
            // -1 both answer 05/17/2024, while floor 1 has no data.
            var log = _excel.LogDuring(() => Assert.Equal(NoData, _excel.Calc($"GalnerelBondLastPriceDate({Plain},593)").Text));
            Assert.Empty(Log.Packages(log));
            Assert.Equal(new[] { "05/17/2024", "05/17/2024", NoData },
                _excel.Values($"GalnerelBondLastPriceDate({Plain},0)", $"GalnerelBondLastPriceDate({Plain},-1)", $"GalnerelBondLastPriceDate({Plain},1)"));
        }

        [Fact]
        public void YesOrNoComparesTheIntegerWithTheFunctionsValueOfYes()
        {
            // GalnerelKindId 1 is no for GalnerelInternationalBonds, whose yes is 2; flags 1 and 0 are yes and no elsewhere.
            Assert.Equal(new[] { "Да", "Нет", "Да", "Нет", NoData, "#VALUE!" },
                _excel.Values($"GalnerelCbrfLombard({Offer})", $"GalnerelCbrfLombard({Plain})", $"GalnerelGreenBonds({Plain})",
                    $"GalnerelInternationalBonds({Offer})", "GalnerelPerpetual(\"XS0000000000\")", "GalnerelPerpetual(\"\")"));
        }

        [Fact]
        public void LiquidityIsTheIndexTimesTenRoundedHalfToEven()
        {
            // 0.25 gives 2 (not 3), 0.67 gives 7 (not 6).
            var cells = _excel.Calc($"GalnerelLiquidity({Offer})", $"GalnerelLiquidity({Plain})", "GalnerelLiquidity(\"XS0000000000\")");
            // Liquidity comes back as a double, while the unknown bond answers the NoData text.
            Assert.Equal(new object[] { 2d, 7d, NoData }, cells.Select(c => c.Value));
        }

        [Fact]
        public void RejectOrEmptyAnswerGivesNoDataAndGSpreadFallsBackToTSpread()
        {
            // The plain bond's row holds null put and rating fields; no row of the unknown bond; on 2024-05-17 the
            // offer bond has a t_spread but no g_spread.
            Assert.Equal(new[] { NoData, NoData, NoData, "90.4", "142.7", NoData },
                _excel.Values($"GalnerelNextPutDate({Plain})", $"GalnerelIssueRatingsACRA({Plain})", "GalnerelCouponPeriod(\"XS0000000000\")",
                    $"GalnerelGSpread({Offer},\"2024-05-17\",4)", $"GalnerelGSpread({Plain},\"2024-05-17\",4)", $"GalnerelGSpread({Plain},\"2024-05-18\",4)"));
        }
    }
}
