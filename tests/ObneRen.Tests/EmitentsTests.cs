/*
 * Checks the issuer, rating, RAS and IFRS functions by calculating formulas together in the shared
 * Excel fixture and comparing the cell texts. Each test lists its expected texts in formula order.
 * The no-data text marks a missing row, and #VALUE! marks a blank or malformed argument. Arguments
 * come as numbers, dates in text or as serial numbers, and padded text to show trimming. The RAS
 * code test also reads the service log to show that an unlisted line code sends no request.
 */
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>Issuers, their ratings and RAS report lines; IFRS report lines by bond or stock.</summary>
    [Collection("Excel")]
    public class EmitentsTests
    {
        /// <summary>
        /// Each constant already holds its quotes, so it is spliced into a formula as it stands.
        /// </summary>
        private const string Bank = "\"RU000A0JX0J2\"", Steel = "\"RU000A105C44\"";
        private readonly ExcelFixture _excel;

        public EmitentsTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        [Fact]
        public void IssuerFunctionsAnswerTheRowsOfTheBondsIssuer()
        {
            // Issuer fields are read for both bonds. GalnerelRAS(2002,"2024-12-31",1600) answers a
            // report line. An unknown code gives the no-data text, and a code of one space gives
            // #VALUE!.
            Assert.Equal(new[] { "7705123458", "1027705012345", "2534001GPFBANK000017", "Россия", "Металлургия",
                    "ПАО «СтальИнвест»", "Кредитная организация", "AA", "Стабильный", "201774905000", "Нет данных", "#VALUE!" },
                _excel.Values($"GalnerelEmitentTIN({Bank})", $"GalnerelEmitentPSRN({Bank})", $"GalnerelEmitentLEI({Bank})",
                    $"GalnerelEmitentCountry({Steel})", $"GalnerelEmitentIndustry({Steel})", $"GalnerelEmitentName({Steel})",
                    $"GalnerelEmitentType({Bank})", $"GalnerelIssuerRating({Bank},1)", $"GalnerelIssuerForecast({Steel},2)",
                    "GalnerelRAS(2002,\"2024-12-31\",1600)", "GalnerelEmitentName(\"RU0000000000\")", "GalnerelEmitentName(\" \")"));
        }

        [Fact]
        public void IfrsAnswersTheBanksLineByBondAndTheCompanysByStock()
        {
            // The bank's line comes from the financial sector, the company's from the real sector.
            Assert.Equal(new[] { "8105320000000", "14210600000" },
                _excel.Values($"GalnerelIFRS({Bank},\"bond\",\"2024-12-31\",100)", "GalnerelIFRS(\"STIN\",\"stock\",\"2023-12-31\",500)"));
        }

        [Fact]
        public void RasCodeChoosesTheReportByItsList()
        {
            // 1600, 2110 and 4100 each answer a line, and the padded " 01110 " is trimmed and
            // answers too. 1170 has no data. The letter O in "16OO" and a blank code are errors.
            Assert.Equal(new[] { "184523417000", "152600480000", "18750125000", "48210350000", "Нет данных", "#VALUE!", "#VALUE!" },
                _excel.Values("GalnerelRAS(2002,\"2023-12-31\",1600)", "GalnerelRAS(2002,\"2023-12-31\",2110)",
                    "GalnerelRAS(2002,\"2023-12-31\",4100)", "GalnerelRAS(2002,\"2023-12-31\",\" 01110 \")",
                    "GalnerelRAS(2002,\"2023-12-31\",1170)", "GalnerelRAS(2002,\"2023-12-31\",\"16OO\")",
                    "GalnerelRAS(2002,\"2023-12-31\",)"));
            // A code in none of the lists answers no data without asking the service.
            var log = _excel.LogDuring(() => Assert.Equal("Нет данных", _excel.Calc("GalnerelRAS(2002,\"2023-12-31\",3100)").Text));
            // An empty package list shows that no request was made during that calculation.
            Assert.Empty(Log.Packages(log));
        }

        [Fact]
        public void RasTakesTheExactReportDateAndScalesOnlyUnitOne()
        {
            // "31.12.2024" reads the same as "2024-12-31". Unit 1 divides by 1000 (9870540500
            // becomes 9870540.5), while unit 2 gives the same as no unit. A padded issuer is
            // trimmed, and the serial date answers its own report. A date with no report and an
            // unknown issuer give no data. A blank issuer and month 13 are errors.
            Assert.Equal(new[] { "9870540500", "9870540.5", "9870540500", "12450310000", "Нет данных", "Нет данных", "#VALUE!", "#VALUE!" },
                _excel.Values("GalnerelRAS(2002,\"31.12.2024\",2400)", "GalnerelRAS(2002,\"2024-12-31\",2400,1)",
                    "GalnerelRAS(2002,\"2024-12-31\",2400,2)", "GalnerelRAS(\" 2002 \",45291,2400)",
                    "GalnerelRAS(2002,\"2024-06-30\",2400)", "GalnerelRAS(9999,\"2024-12-31\",2400)",
                    "GalnerelRAS(,\"2024-12-31\",2400)", "GalnerelRAS(2002,\"2024-13-31\",2400)"));
        }

        [Fact]
        public void RatingScaleIsOptionalAndAgencyRequired()
        {
            // The third argument, omitted, 1 or blank, gives AA, and 2 gives BB. Agency 2 answers
            // AA+, and agency 3 has no data. A blank agency is an error.
            Assert.Equal(new[] { "AA", "BB", "AA", "Позитивный", "AA+", "Нет данных", "#VALUE!" },
                _excel.Values($"GalnerelIssuerRating({Bank},1)", $"GalnerelIssuerRating({Bank},1,2)",
                    $"GalnerelIssuerRating({Bank},\" 1 \",\"  \")", $"GalnerelIssuerForecast({Bank},1,1)",
                    $"GalnerelIssuerRating({Bank},2)", $"GalnerelIssuerRating({Bank},3)", $"GalnerelIssuerRating({Bank},\" \")"));
        }

        [Fact]
        public void IfrsTypeChoosesHowTheIssuerIsFound()
        {
            // The stock's issuer is the bank, answered by the financial sector; by bond the
            // company's, answered by the real sector once the financial sector has nothing.
            Assert.Equal(new[] { "112870900000", "11305200000", "Нет данных", "Нет данных", "#VALUE!", "#VALUE!" },
                _excel.Values("GalnerelIFRS(\"BGPF\",\" stock \",\"2024-12-31\",500)", $"GalnerelIFRS({Steel},\"bond\",\"2024-12-31\",500)",
                    "GalnerelIFRS(\"BGPF\",\"bond\",\"2024-12-31\",500)", $"GalnerelIFRS({Steel},\"bond\",\"2024-12-31\",999)",
                    $"GalnerelIFRS({Steel},\"share\",\"2024-12-31\",500)", $"GalnerelIFRS({Steel},,\"2024-12-31\",500)"));
        }

        [Fact]
        public void IfrsDateRuleTakesTheNearestReportBeforeOrAfter()
        {
            // NA takes the report on the date itself. PREV, in any case and spacing, takes the
            // nearest report before and gives 210340700000 for 2024-06-30. FOLL takes the nearest
            // after and gives the 2024-12-31 figure. With no rule on a date without a report, or
            // with FOLL and nothing later, the answer is no data. LAST is an error.
            Assert.Equal(new[] { "229815400000", "210340700000", "210340700000", "229815400000", "Нет данных", "Нет данных", "#VALUE!" },
                _excel.Values($"GalnerelIFRS({Steel},\"bond\",\"2024-12-31\",100,\"NA\")", $"GalnerelIFRS({Steel},\"bond\",\"2024-06-30\",100,\"PREV\")",
                    $"GalnerelIFRS({Steel},\"bond\",\"2024-06-30\",100,\" prev \")", $"GalnerelIFRS({Steel},\"bond\",\"2024-06-30\",100,\"FOLL\")",
                    $"GalnerelIFRS({Steel},\"bond\",\"2024-06-30\",100)", $"GalnerelIFRS({Steel},\"bond\",\"2025-06-30\",100,\"FOLL\")",
                    $"GalnerelIFRS({Steel},\"bond\",\"2024-06-30\",100,\"LAST\")"));
        }
    }
}
