// The Excel stand-in's start: Excel [--user NAME] [--lang ru|en] [--wizard] [FORMULA ...]
// Formulas come from the command line, or one a line from standard input; a line !clearcache
// gives the main add-in's clear-cache command between the formulas before and after it. Prints
// each cell's address, value and number format, tab-separated.
using System;
using System.Collections.Generic;
using System.Linq;
using GalnerelAddIn.Localization;

namespace Excel
{
    public static class Program
    {
        public const string ClearCacheCommand = "!clearcache";

        public static int Main(string[] args)
        {
            string user = null;
            var language = ELanguage.Russian;
            bool wizard = false;
            var lines = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--user":
                        user = args[++i];
                        break;
                    case "--lang":
                        language = args[++i] == "en" ? ELanguage.English : ELanguage.Russian;
                        break;
                    case "--wizard":
                        wizard = true;
                        break;
                    default:
                        lines.Add(args[i]);
                        break;
                }
            }
            if (lines.Count == 0)
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim().Length > 0)
                        lines.Add(line);
            }

            var session = new ExcelSession(user, language);
            Console.Error.WriteLine($"Log: {session.MainAddIn.LogFilePath}");
            session.Open();
            session.InFunctionWizard = wizard;
            foreach (var run in Runs(lines))
            {
                if (run == null)
                {
                    session.MainAddIn.ClearCache();
                    continue;
                }
                foreach (var cell in session.Calculate(run))
                    Console.WriteLine($"{cell.Address}\t{cell.Formula}\t{cell.Text}\t{cell.Format}");
            }
            session.Close();
            return 0;
        }

        /// <summary>The formulas between clear-cache commands; null stands for the command.</summary>
        private static IEnumerable<List<string>> Runs(List<string> lines)
        {
            var run = new List<string>();
            foreach (var line in lines)
            {
                if (line.Trim() != ClearCacheCommand)
                {
                    run.Add(line);
                    continue;
                }
                if (run.Count > 0)
                    yield return run;
                yield return null;
                run = new List<string>();
            }
            if (run.Count > 0)
                yield return run;
        }
    }
}
