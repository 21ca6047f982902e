using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Excel;
using GalnerelAddIn.Localization;
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>One Excel stand-in with the add-in loaded, signed in as "demo", shared by every test.</summary>
    public class ExcelFixture : System.IDisposable
    {
        public ExcelSession Session { get; } = new ExcelSession("demo", ELanguage.Russian);

        public ExcelFixture()
        {
            Session.Open();
        }

        public void Dispose() => Session.Close();

        public CellResult Calc(string formula) => Session.Calculate(new[] { formula })[0];

        public List<CellResult> Calc(params string[] formulas) => Session.Calculate(formulas);

        /// <summary>Values of the formulas, calculated together.</summary>
        public List<string> Values(params string[] formulas) => Calc(formulas).Select(c => c.Text).ToList();

        /// <summary>The log lines written while the action ran.</summary>
        public string LogDuring(System.Action action)
        {
            long start = new FileInfo(Session.MainAddIn.LogFilePath).Length;
            action();
            using (var stream = new FileStream(Session.MainAddIn.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }

    public static class Log
    {
        /// <summary>The number of operations of each package the data service received, by its log lines.</summary>
        public static List<int> Packages(string log) =>
            Regex.Matches(log, @"пакет из (\d+) операций").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
    }

    [CollectionDefinition("Excel")]
    public class ExcelCollection : ICollectionFixture<ExcelFixture>
    {
    }
}
