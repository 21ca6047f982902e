// Stand-in for Excel-DNA's ExcelDna.Integration namespace (Excel-DNA is not served by NuGet here).
// Only the members the add-in calls; the Excel stand-in drives them through ExcelHost.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Excel")]

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public delegate object ExcelFunc();
    public delegate void ExcelAction();
    public delegate object UnhandledExceptionHandler(object exceptionObject);

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public string Category;
        public string HelpTopic;
        public bool IsHidden;
        public bool IsMacroType;
        public bool IsExceptionSafe;
        public bool ExplicitRegistration;
        public bool SuppressOverwriteError;
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name;
        public string Description;
        public bool AllowReference;

        public ExcelArgumentAttribute() { }
        public ExcelArgumentAttribute(string description) { Description = description; }
    }

    /// <summary>Error values as Excel's C API numbers them.</summary>
    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
    }

    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
    }

    /// <summary>A single cell of a sheet.</summary>
    public class ExcelReference
    {
        public int RowFirst { get; }
        public int ColumnFirst { get; }
        public string SheetName { get; }

        public ExcelReference(int row, int column, string sheetName = "Sheet1")
        {
            RowFirst = row;
            ColumnFirst = column;
            SheetName = sheetName;
        }

        /// <summary>A1 text of the cell, such as "B3".</summary>
        public string ToA1()
        {
            string column = "";
            for (int c = ColumnFirst + 1; c > 0; c = (c - 1) / 26)
                column = (char)('A' + (c - 1) % 26) + column;
            return column + (RowFirst + 1);
        }

        public override bool Equals(object obj) =>
            obj is ExcelReference other && other.RowFirst == RowFirst && other.ColumnFirst == ColumnFirst && other.SheetName == SheetName;

        public override int GetHashCode() => (RowFirst * 16384 + ColumnFirst) ^ SheetName.GetHashCode();
    }

    public static class ExcelDnaUtil
    {
        public static object Application => ExcelHost.Application;

        public static bool IsInFunctionWizard() => ExcelHost.InFunctionWizard;
    }

    public static class ExcelIntegration
    {
        public static void RegisterUnhandledExceptionHandler(UnhandledExceptionHandler exceptionHandler)
        {
            ExcelHost.ExceptionHandler = exceptionHandler;
        }
    }

    public static class ExcelAsyncUtil
    {
        /// <summary>
        /// Starts asyncFunc for a new name and arguments and answers #N/A while it runs; once it has
        /// ended, the host recalculates the caller and the next call with the same name and
        /// arguments answers the value (a call after that starts the work again).
        /// </summary>
        public static object Run(string callerFunctionName, object callerParameters, ExcelFunc asyncFunc)
        {
            return ExcelHost.RunAsync(callerFunctionName + "(" + ExcelHost.ArgumentsKey(callerParameters) + ")", asyncFunc);
        }

        /// <summary>Runs the action as a macro once the current calculation has ended.</summary>
        public static void QueueAsMacro(ExcelAction action)
        {
            ExcelHost.QueueMacro(action);
        }
    }

    public static class XlCall
    {
        public const int xlfCaller = 89;
        public const int xlfRegister = 149;
        public const int xlfReftext = 146;
        public const int xlfSetName = 88;
        public const int xlfEvaluate = 257;
        public const int xlfUnregister = 201;
        public const int xlGetName = 0x4000 | 9;

        public static object Excel(int xlFunction, params object[] parameters)
        {
            return ExcelHost.Call(xlFunction, parameters ?? new object[0]);
        }
    }
}
