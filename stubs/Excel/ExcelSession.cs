// Part of the Excel stand-in: one Excel with the main COM add-in "GalnerelAddIn" and the add-in of
// worksheet functions loaded, which calculates cells as Excel does: each cell once, then again
// whenever an async call it started has ended, then the queued macros.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using ExcelDna.Registration;
using GalnerelAddIn;
using GalnerelAddIn.Localization;

namespace Excel
{
    public class CellResult
    {
        public ExcelReference Reference;
        public string Formula;
        public object Value;
        public string Format;

        public string Address => Reference.ToA1();
        public string Text => ExcelSession.FormatValue(Value);
    }

    public class ExcelSession
    {
        private static readonly TimeSpan CalculationTimeout = TimeSpan.FromSeconds(120);
        private readonly List<IExcelAddIn> _addIns = new List<IExcelAddIn>();
        private int _rows;

        public Application Application { get; } = new Application();
        public AddIn MainAddIn { get; }

        public bool InFunctionWizard
        {
            get => ExcelHost.InFunctionWizard;
            set => ExcelHost.InFunctionWizard = value;
        }

        public ExcelSession(string userName, ELanguage language)
        {
            MainAddIn = new AddIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalnerelAddIn.log"), userName, language);
            Application.AddIns.Add("GalnerelAddIn", MainAddIn);
            ExcelHost.Application = ComProxy.Wrap(Application);
        }

        /// <summary>Loads the add-in as Excel-DNA does: every IExcelAddIn of its assembly is opened.</summary>
        public void Open(string addInAssembly = "ObneRen")
        {
            var assembly = Assembly.Load(addInAssembly);
            ExcelHost.AddInAssemblies.Add(assembly);
            foreach (var type in assembly.GetExportedTypes().Where(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var addIn = (IExcelAddIn)Activator.CreateInstance(type);
                _addIns.Add(addIn);
                addIn.AutoOpen();
            }
        }

        public void Close()
        {
            foreach (var addIn in _addIns)
                addIn.AutoClose();
            _addIns.Clear();
        }

        public static IList<string> RegisteredFunctions() => ExcelHost.RegisteredNames();

        public static ExcelFunctionRegistration Registration(string name) => ExcelHost.GetRegistration(name);

        /// <summary>Puts the formulas into the next rows of column A and calculates them together.</summary>
        public List<CellResult> Calculate(IEnumerable<string> formulas)
        {
            // Each formula gets the next row of column A, counting on across calls to Calculate
            // within one session.
            var cells = formulas.Select(f => new CellResult { Reference = new ExcelReference(_rows++, 0), Formula = f }).ToList();
            foreach (var cell in cells)
                Evaluate(cell);
            ExcelHost.RunMacros();
            var deadline = DateTime.Now + CalculationTimeout;
            while (ExcelHost.HasPendingAsync() && DateTime.Now < deadline)
            {
                foreach (var cell in ExcelHost.WaitForRecalc(TimeSpan.FromMilliseconds(500)).Select(r => cells.FirstOrDefault(c => c.Reference.Equals(r))).Where(c => c != null))
                    Evaluate(cell);
                ExcelHost.RunMacros();
            }
            ExcelHost.EndCalculation();
            foreach (var cell in cells)
                cell.Format = Convert.ToString(Application.Range.Cell(cell.Address).NumberFormatLocal);
            return cells;
        }

        private static void Evaluate(CellResult cell)
        {
            // A formula this reader cannot parse gives #NAME? in its cell here, whereas Excel
            // refuses to enter a formula it cannot parse.
            if (!Formula.TryParse(cell.Formula, out string name, out object[] args))
                cell.Value = ExcelError.ExcelErrorName;
            else
                cell.Value = ExcelHost.Evaluate(cell.Reference, name, args);
        }

        public static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case ExcelError error:
                    // Only the seven errors listed below have a text. Any other ExcelError, such
                    // as ExcelErrorGettingData, throws KeyNotFoundException here, where Excel
                    // shows its own error text.
                    return ErrorText[error];
                case bool flag:
                    return flag ? "TRUE" : "FALSE";
                case double number:
                    // Numbers are written with the round-trip format, which can give up to 17
                    // digits. Excel shows at most 15 significant digits and applies the cell's
                    // number format.
                    return number.ToString("R", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture).Split('\n')[0].TrimEnd('\r');
            }
        }

        private static readonly Dictionary<ExcelError, string> ErrorText = new Dictionary<ExcelError, string>
        {
            [ExcelError.ExcelErrorNull] = "#NULL!",
            [ExcelError.ExcelErrorDiv0] = "#DIV/0!",
            [ExcelError.ExcelErrorValue] = "#VALUE!",
            [ExcelError.ExcelErrorRef] = "#REF!",
            [ExcelError.ExcelErrorName] = "#NAME?",
            [ExcelError.ExcelErrorNum] = "#NUM!",
            [ExcelError.ExcelErrorNA] = "#N/A",
        };
    }
}
