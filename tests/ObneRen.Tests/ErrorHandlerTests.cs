/*
 * Moves the translations file aside so one function throws, then restores it in a finally block so
 * later tests in the shared Excel session still find it. The exception object becomes the cell
 * value, and the log records it as unhandled.
 */
using System.IO;
using GalnerelAddIn;
using Xunit;

namespace ObneRen.Tests
{
    [Collection("Excel")]
    public class ErrorHandlerTests
    {
        private readonly ExcelFixture _excel;

        public ErrorHandlerTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        /// <summary>Without its translations file the main add-in throws, and the exception escapes the function.</summary>
        [Fact]
        public void AnEscapingExceptionIsLoggedAndBecomesTheCellValue()
        {
            var file = Path.Combine(AddIn.Folder, "Translations.json");
            File.Move(file, file + ".moved");
            try
            {
                Excel.CellResult cell = null;
                var log = _excel.LogDuring(() => cell = _excel.Calc("GalnerelBondName(\"RU000A0ERROR\")"));
                Assert.IsType<FileNotFoundException>(cell.Value);
                Assert.Contains("[UDF UnhandledException] System.IO.FileNotFoundException", log);
            }
            finally
            {
                // This runs even when an assertion fails, so the file is always moved back.
                File.Move(file + ".moved", file);
            }
        }
    }
}
