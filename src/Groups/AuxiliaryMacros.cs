/*
 * Hidden macro-type worksheet functions that set the number format of the cell whose formula calls
 * them. Each entry point builds a format string, from CellFormatHelper or from Excel's locale
 * codes, and hands it to FormatCell, which finds the calling cell and queues the change to run
 * later as a macro.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Globalization;
using GalnerelAddIn.Sheets.Helpers;

namespace ObneRen.Groups {
	public static class AuxiliaryMacros {

		#region Форматирование активной ячейки
		/// <summary>
		/// Формат ячейки - по умолчанию
		/// </summary>
		[ExcelFunction(IsHidden = true, IsMacroType = true)]
		public static bool FormatCellAsDefault() {
			return FormatCell(CellFormatHelper.ToDefault());
		}

		/// <summary>
		/// Формат ячейки - любое текстовое значение
		/// </summary>
		[ExcelFunction(IsHidden = true, IsMacroType = true)]
		public static bool FormatCellAsString() {
			return FormatCell(CellFormatHelper.ToAnyString());
		}

		/// <summary>
		/// Формат ячейки - число
		/// </summary>
		[ExcelFunction(IsHidden = true, IsMacroType = true)]
		public static bool FormatCellAsNumeric() {
			return FormatCell(CellFormatHelper.ToMinimumNumeric(2, CultureInfo.CurrentUICulture));
		}


		/// <summary>
		/// Формат ячейки - целое число
		/// </summary>
		[ExcelFunction(IsHidden = true, IsMacroType = true)]
		public static bool FormatCellAsIntNumeric() {
			return FormatCell(CellFormatHelper.ToIntNumeric(CultureInfo.CurrentUICulture));
		}

		/// <summary>
		/// Формат ячейки - в % с двумя знаками после запятой
		/// </summary>
		[ExcelFunction(IsHidden = true, IsMacroType = true)]
		public static bool FormatCellAsPercent() {
			var app = (Application) ExcelDnaUtil.Application;
			return FormatCell(CellFormatHelper.ToPercent(2, app.DecimalSeparator));
		}

		/// <summary>
		/// Формат ячейки - дата в формате ДД.ММ.ГГГГ
		/// </summary>
		[ExcelFunction(IsHidden = true, IsMacroType = true)]
		public static bool FormatCellAsDate() {
			var app = (Application) ExcelDnaUtil.Application;
			dynamic yearCode = app[XlApplicationInternational.xlYearCode];
			dynamic monthCode = app[XlApplicationInternational.xlMonthCode];
			dynamic dayCode = app[XlApplicationInternational.xlDayCode];
			// The format is built from the application's locale day, month and year codes because
			// NumberFormatLocal takes local codes; with codes d, m and y it yields dd.mm.yyyy.
			string format = $"{dayCode}{dayCode}.{monthCode}{monthCode}.{yearCode}{yearCode}{yearCode}{yearCode}";
			return FormatCell(format);
		}

		/// <summary>
		/// Returns true once the change is queued, not once it is applied; it returns false when
		/// the caller is not a cell reference or any step throws.
		/// </summary>
		private static bool FormatCell(string desiredFormat) {
			try {
				var xlCaller = XlCall.Excel(XlCall.xlfCaller);
				if (xlCaller is ExcelReference callerReference) {
					// The change is deferred to a queued macro because a function cannot change
					// formats while Excel calculates it; inside, the reference becomes A1 text,
					// which is resolved through COM.
					ExcelAsyncUtil.QueueAsMacro(() => {
						string cellAddress = (string) XlCall.Excel(XlCall.xlfReftext, callerReference, true);

						dynamic app = ExcelDnaUtil.Application;
						Range xlCell = app.Range[cellAddress];
						// The format is written only when it differs, so a repeated call leaves
						// the cell untouched.
						if (xlCell.NumberFormatLocal != desiredFormat) {
							xlCell.NumberFormatLocal = desiredFormat;
						}
					});

					return true;
				}

				return false;
			} catch { 
				return false;
			}
		}
		#endregion

	}
}
