/*
 * Checks the bond calculator functions by calculating formulas in the shared Excel fixture. It
 * calls every Excel function of the calculator group on two bonds and checks that blank or
 * malformed arguments answer #VALUE!. It also counts data-service operations around a batch of
 * formulas calculated together, which shows that equal prices or yields written in different forms
 * share a request. The last test feeds each computed yield back into the matching clean-price
 * function and expects the starting price.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExcelDna.Integration;
using ObneRen.Groups;
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>The bond calculator: figures from a price or yield, accrued interest, outstanding nominal.</summary>
    [Collection("Excel")]
    public class CalculatorTests
    {
        /// <summary>
        /// Bond answers on every function. NoOffer answers the no-data text on the functions whose
        /// names contain YTP or PutCall, as the first test checks. NoData is the text a cell shows
        /// when the service has no row.
        /// </summary>
        private const string Bond = "RU000A0JX0J2", NoOffer = "RU000A105C44", NoData = "Нет данных";
        private readonly ExcelFixture _excel;

        /// <summary>
        /// The Excel collection keeps xUnit from running these classes in parallel; the fixture
        /// arrives through the constructor.
        /// </summary>
        public CalculatorTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        /// <summary>Operations the data service was asked during the action.</summary>
        private int Operations(Action action) =>
            Log.Packages(_excel.LogDuring(action)).Sum();

        [Fact]
        public void AllFunctionsAnswerFiguresOnTwoBondsAndEmptyArgumentsAnswerValueError()
        {
            // Functions are found by their ExcelFunction attribute, so adding or removing one
            // changes the count of 30 and fails here until the count is updated.
            var functions = typeof(FunctionsGroupCalculator).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.GetCustomAttribute<ExcelFunctionAttribute>() != null).ToList();
            Assert.Equal(30, functions.Count);
            // The call is built from the parameter count. Two parameters close after the date; a
            // third whose name starts with yt gets the yield 0.15; any other third gets the price
            // text as given. For example, a three-parameter price function on Bond becomes
            // Name("RU000A0JX0J2","2025-03-03",76.5).
            string Formula(MethodInfo f, string bond, string date, string price) =>
                $"{f.Name}(\"{bond}\",\"{date}\"" + (f.GetParameters().Length == 2 ? ")" : f.GetParameters()[2].Name.StartsWith("yt") ? ",0.15)" : $",{price})");
            var first = _excel.Values(functions.Select(f => Formula(f, Bond, "2025-03-03", "76.5")).ToArray());
            // The second bond passes its price as the text "97,25" with a decimal comma, so every
            // function also reads a price given as text.
            var second = _excel.Values(functions.Select(f => Formula(f, NoOffer, "2026-07-15", "\"97,25\"")).ToArray());
            for (int i = 0; i < functions.Count; i++)
            {
                // An answer for the first bond may not be the no-data text, an error starting with
                // #, text starting with Obne, or empty.
                Assert.DoesNotMatch("^(Нет данных|#|Obne|$)", first[i]);
                // Offer functions must answer no data for NoOffer, while every other function must
                // answer a value that is neither an error nor no data. The failure message carries
                // the function name and its answer.
                bool toOffer = Regex.IsMatch(functions[i].Name, "YTP|PutCall");
                Assert.True(toOffer ? second[i] == NoData : !second[i].StartsWith("#") && second[i] != NoData, functions[i].Name + ": " + second[i]);
            }
            string Of(string name) => first[functions.FindIndex(f => f.Name == name)];
            // The expected current yield is 8.5 over the price 76.5, about 0.1111, compared to 12
            // decimal places.
            Assert.Equal(8.5 / 76.5, double.Parse(Of("GalnerelCalcCY"), CultureInfo.InvariantCulture), 12);
            // Dates come back as MM/dd/yyyy text.
            Assert.Equal(("2.56", "1000", "02/20/2031", "02/24/2028"), (Of("GalnerelACI"), Of("GalnerelOutstandingFaceValue"), Of("GalnerelCalcYTWdate"), Of("GalnerelCalcYTBdate")));
            Assert.Equal("0.00%", _excel.Calc($"GalnerelCalcYTM(\"{Bond}\",\"2025-03-03\",76.5)").Format);
            // A missing date and price, a missing bond, the impossible date 2025-13-45 and a bond
            // of one space all answer #VALUE!.
            Assert.All(_excel.Values($"GalnerelCalcYTM(\"{Bond}\",,)", $"GalnerelCalcYTM(,,76.5)", $"GalnerelCalcYTM(\"{Bond}\",\"2025-13-45\",76.5)", $"GalnerelACI(\" \",)"),
                text => Assert.Equal("#VALUE!", text));
        }

        [Fact]
        public void PriceAndYieldTextIsNormalisedIntoOneRequestEach()
        {
            string[] values = null;
            // "97,5" with a comma, " 97.50 " with spaces and the number 97.5 are one price, and
            // "0,14" and 0.140 are one yield. That is why five formulas need only two operations.
            int operations = Operations(() => values = _excel.Values(
                $"GalnerelCalcCY(\"{Bond}\",\"2025-04-01\",\"97,5\")", $"GalnerelCalcCY(\"{Bond}\",\"2025-04-01\",\" 97.50 \")", $"GalnerelCalcCY(\"{Bond}\",\"2025-04-01\",97.5)",
                $"GalnerelCleanPriceCalcYTM(\"{Bond}\",\"2025-04-01\",\"0,14\")", $"GalnerelCleanPriceCalcYTM(\"{Bond}\",\"2025-04-01\",0.140)").ToArray());
            Assert.Equal(2, operations);
            // Values 1 and 2 must equal value 0, and value 4 must equal value 3.
            Assert.Equal(new[] { values[0], values[0], values[3] }, new[] { values[1], values[2], values[4] });
            // 8.5 / 97.5 is about 0.0872.
            Assert.Equal(8.5 / 97.5, double.Parse(values[0], CultureInfo.InvariantCulture), 12);
        }

        [Fact]
        public void BlankDateMeansTodayForPriceAndAccruedInterestButIsAnErrorForYieldAndIndexedNominal()
        {
            // Today is written in the same yyyy-MM-dd form as the explicit dates, so each
            // blank-date call has an explicit twin to compare with.
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string[] values = null;
            int operations = Operations(() => values = _excel.Values(
                $"GalnerelCalcYTM(\"{Bond}\",,91.25)", $"GalnerelCalcYTM(\"{Bond}\",\"{today}\",91.25)", $"GalnerelACI(\"{Bond}\",)", $"GalnerelACI(\"{Bond}\",\"{today}\")",
                $"GalnerelCleanPriceCalcYTM(\"{Bond}\",,0.15)", $"GalnerelCleanPriceCalcYTP(\"{Bond}\",,0.15)", $"GalnerelOutstandingFaceValueIndexed(\"{Bond}\",)").ToArray());
            // Seven formulas cost only two operations. Each blank-date call matches its
            // explicit-today twin.
            Assert.Equal(2, operations);
            Assert.Equal(values[0], values[1]);
            Assert.Equal(values[2], values[3]);
            // A blank date is refused by the clean price from yield (both to maturity and to put)
            // and by the indexed outstanding nominal.
            Assert.Equal(new[] { "#VALUE!", "#VALUE!", "#VALUE!" }, values.Skip(4));
        }

        [Fact]
        public void CalcToZeroOrOmittedPicksTheGCurveOneTheSwapCurveAnyOtherValueError()
        {
            string[] values = null;
            string Z(string calcTo) => $"GalnerelCalcZSpread(\"{Bond}\",\"2025-05-05\",81.5{calcTo})";
            // Z appends the calcTo argument as given: omitted, 0, blank after a comma, 1, 2 and
            // -1.
            int operations = Operations(() => values = _excel.Values(Z(""), Z(",0"), Z(","), Z(",1"), Z(",2"), Z(",-1")).ToArray());
            // Six formulas make two operations: one answer shared by omitted, 0 and blank, and
            // another for 1.
            Assert.Equal(2, operations);
            Assert.Equal(new[] { values[0], values[0] }, new[] { values[1], values[2] });
            // The swap curve lies above the G-curve in the data, so the spread over it is smaller.
            Assert.True(double.Parse(values[0], CultureInfo.InvariantCulture) > double.Parse(values[3], CultureInfo.InvariantCulture));
            // Any calcTo other than 0, 1, blank or omitted answers #VALUE!.
            Assert.Equal(new[] { "#VALUE!", "#VALUE!" }, values.Skip(4));
        }

        [Fact]
        public void CleanPriceOfTheComputedYieldGivesThePriceBack()
        {
            // The letter M or P completes both function names, for example GalnerelCalcYTP and
            // GalnerelCleanPriceCalcYTP.
            foreach (var (bond, date, price, to) in new[] { (Bond, "2025-06-10", "83.75", "M"), (Bond, "2026-01-20", "88.4", "P"), (NoOffer, "2026-07-15", "96.125", "M") })
            {
                var yield = (double)_excel.Calc($"GalnerelCalcYT{to}(\"{bond}\",\"{date}\",{price})").Value;
                // The yield goes back in round-trip R form so no digits are lost. The clean price
                // text must equal the starting text exactly, for example 83.75.
                Assert.Equal(price, _excel.Calc($"GalnerelCleanPriceCalcYT{to}(\"{bond}\",\"{date}\",{yield.ToString("R", CultureInfo.InvariantCulture)})").Text);
            }
        }
    }
}
