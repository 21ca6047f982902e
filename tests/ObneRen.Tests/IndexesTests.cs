/*
 * Checks the index functions, participants' quotes and the instrument-type lookup by calculating
 * formulas together in the shared Excel fixture. Indexes and participants are given by number.
 * Dates are given as yyyy-MM-dd or dd.MM.yyyy text or as a serial number. Expected texts follow
 * formula order: the no-data text marks a missing row, and #VALUE! marks a blank or unreadable
 * argument.
 */
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>Index values, their items and participants' quotes; the instrument type by code.</summary>
    [Collection("Excel")]
    public class IndexesTests
    {
        private readonly ExcelFixture _excel;

        public IndexesTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        [Fact]
        public void IndexFunctionsAnswerTheRowsOfTwoIndexes()
        {
            // Measures come back as the list's text, dates as MM/dd/yyyy, and the participant
            // quote for index 12, participant 101 and bid as a number.
            Assert.Equal(new[]
            {
                "612.9", "21.12", "пункты", "% годовых", "613.05", "03/05/2025", "03/04/2025",
                "Ставка денежного рынка Галнерел", "21.1",
            }, _excel.Values(
                "GalnerelIndexValue(5)",
                "GalnerelIndexValue(12,\"2025-03-03\")",
                "GalnerelIndexMeasure(5)",
                "GalnerelIndexMeasure(12)",
                "GalnerelPreviousIndexValue(5)",
                "GalnerelIndexDate(12)",
                "GalnerelPreviousIndexDate(5)",
                "GalnerelIndexName(12)",
                "GalnerelIndexParticipantQuotes(12,101,\"bid\",\"2025-03-05\")"));
        }

        [Fact]
        public void InstrumentTypeAnswersBondStockAndNoDataForAnUnknownCode()
        {
            // An ISIN code answers bond and a ticker answers stock.
            Assert.Equal(new[] { "bond", "stock", "Нет данных" },
                _excel.Values("GalnerelInstrumentType(\"RU000A0JX0J2\")", "GalnerelInstrumentType(\"STLI\")", "GalnerelInstrumentType(\"NOSUCH\")"));
        }

        [Fact]
        public void QuoteTypeIsTrimmedWithoutCaseAndLastReadsTheCloseField()
        {
            // bid, ask and last only; "close" is the service's field, not a quote type.
            Assert.Equal(new[] { "21.05", "21.5", "21.25", "#VALUE!", "#VALUE!" }, _excel.Values(
                "GalnerelIndexParticipantQuotes(12,205,\" BID\",\"05.03.2025\")",
                "GalnerelIndexParticipantQuotes(12,205,\"Ask\",45721)",
                "GalnerelIndexParticipantQuotes(12,205,\"last \",\"2025-03-05\")",
                "GalnerelIndexParticipantQuotes(12,205,\"close\",\"2025-03-05\")",
                "GalnerelIndexParticipantQuotes(12,205,\"bid\",)"));
        }

        [Fact]
        public void MeasureIsNoDataWhenTheListLacksTheIdOrTheIndexHasNone()
        {
            // Index 7's measure_id 9 is not in the measure list; index 99 has no item at all.
            Assert.Equal(new[] { "Нет данных", "Нет данных" },
                _excel.Values("GalnerelIndexMeasure(7)", "GalnerelIndexMeasure(99)"));
        }

        [Fact]
        public void IndexValueWithoutDateIsTheLatestAndAWrongDateIsAnError()
        {
            // With no date, the latest value 21.28 is answered, which differs from the 2025-03-03
            // value 21.12. A date with no value answers no data, and text that is not a date
            // answers #VALUE!.
            Assert.Equal(new[] { "21.28", "Нет данных", "#VALUE!" }, _excel.Values(
                "GalnerelIndexValue(12,)",
                "GalnerelIndexValue(12,\"2025-03-08\")",
                "GalnerelIndexValue(12,\"8 March\")"));
        }

        [Fact]
        public void InstrumentTypeGivesTheIdOnlyWhenAskedAndTrimsTheCode()
        {
            // " ID ", padded and in any case, answers the numeric id, while "name" still answers
            // the type. An empty code is an error.
            Assert.Equal(new[] { "4127", "bond", "#VALUE!" }, _excel.Values(
                "GalnerelInstrumentType(\" RU000A0JX0J2 \",\" ID \")",
                "GalnerelInstrumentType(\"RU000A0JX0J2\",\"name\")",
                "GalnerelInstrumentType(\"\")"));
        }
    }
}
