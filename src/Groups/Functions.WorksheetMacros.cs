/*
 * Hidden macro-type functions that set the number format of the cell that called them. Each public
 * macro builds a format string, either from CellFormat helpers or from Excel's regional date
 * codes. It passes that string to FormatCell, which finds the calling cell through xlfCaller and
 * queues the actual change to run later as a macro.
 */
using GalnerelAddIn.Sheets.Helpers;
using ExcelDna.Integration;
using System;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObneRen.Groups
{
    public static class AuxiliaryMacros
    {
        [ExcelFunction(IsMacroType = true, IsHidden = true)]
        public static bool FormatCellAsDefault() {
            return FormatCell( CellFormat.ToDefault() );
        }

        [ExcelFunction(IsMacroType = true, IsHidden = true)]
        public static bool FormatCellAsString() {
            return FormatCell( CellFormat.ToAnyString() );
        }

        [ExcelFunction(IsMacroType = true, IsHidden = true)]
        public static bool FormatCellAsNumeric() {
            return FormatCell( CellFormat.ToMinimumNumeric(numOfDecimalDigits: 2, cultureInfo: CultureInfo.CurrentUICulture) );
        }

        [ExcelFunction(IsMacroType = true, IsHidden = true)]
        public static bool FormatCellAsIntNumeric() {
            return FormatCell( CellFormat.ToIntNumeric(cultureInfo: CultureInfo.CurrentUICulture) );
        }

        [ExcelFunction(IsMacroType = true, IsHidden = true)]
        public static bool FormatCellAsPercent() {
            return FormatCell( CellFormat.ToPercent(numOfDecimalDigits: 2, cultureInfo: CultureInfo.CurrentUICulture) );
        }

        /// <summary>
        /// Builds a day.month.year pattern from Excel's localized codes, with day and month doubled
        /// and year repeated four times. With codes d, m and y this gives "dd.mm.yyyy".
        /// </summary>
        [ExcelFunction(IsMacroType = true, IsHidden = true)]
        public static bool FormatCellAsDate() {

            dynamic xlApp = ExcelDnaUtil.Application;
            dynamic yearCode = xlApp.International[Excel.XlApplicationInternational.xlYearCode];
            dynamic monthCode = xlApp.International[Excel.XlApplicationInternational.xlMonthCode];
            dynamic dayCode = xlApp.International[Excel.XlApplicationInternational.xlDayCode];

            return FormatCell( string.Format("{0}{1}.{2}{3}.{4}{5}{6}{7}",
                                             dayCode, dayCode, monthCode, monthCode, yearCode, yearCode, yearCode, yearCode)
                );
        }

        private static bool FormatCell(string desiredFormat) {
            try {
                // xlfCaller yields an ExcelReference only when the call comes from a cell; any
                // other result returns false.
                object callerRes = XlCall.Excel( XlCall.xlfCaller );
                if (callerRes is ExcelReference callerReference) {

                    // The format is written later in a macro context, so true means the change was
                    // queued, not that it has been applied.
                    ExcelAsyncUtil.QueueAsMacro( () => {
                        // Passing true asks for an A1-style address, which the Range lookup below
                        // accepts.
                        string cellAddr = (string)XlCall.Excel( XlCall.xlfReftext, callerReference, true );

                        dynamic xlApp = ExcelDnaUtil.Application;
                        Excel.Range range = xlApp.Range[cellAddr];

                        // Writing only when the format differs skips a redundant change to a cell
                        // already in that format.
                        if (range.NumberFormatLocal != desiredFormat) {
                            range.NumberFormatLocal = desiredFormat;
                        }
                    } );

                    return true;
                }

                return false;
            }
            catch {
                return false;
            }
        }
    }
}
