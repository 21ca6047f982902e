// Stand-in for the main COM add-in's object, which Excel holds in COMAddIns as "GalnerelAddIn":
// a log file, the interface language, the translations, a sign-in stand-in (no real account
// service: a user name given at start counts as signed in), the cache-clear command and the REST
// clients of the data service stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalnerelAddIn.Libs.Com;
using GalnerelAddIn.Localization;
using GalnerelAddIn.REST;

namespace GalnerelAddIn
{
    public class AddIn : IUtils
    {
        private readonly object _lockLog = new object();
        private readonly List<IUtilsEvents> _listeners = new List<IUtilsEvents>();

        /// <summary>The folder the add-in was installed in, where its data files lie.</summary>
        public static string Folder => Path.GetDirectoryName(new Uri(typeof(AddIn).Assembly.CodeBase).LocalPath);

        public string LogFilePath { get; }
        public string UserName { get; set; }
        public ELanguage Language { get; set; }

        public AddIn(string logFilePath, string userName = null, ELanguage language = ELanguage.Russian)
        {
            LogFilePath = logFilePath;
            UserName = userName;
            Language = language;
        }

        public void LogDebug(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1) => Log("DEBUG", text, stage, newLinesBefore, newLinesAfter);
        public void LogWarn(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1) => Log("WARN", text, stage, newLinesBefore, newLinesAfter);
        public void LogError(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1) => Log("ERROR", text, stage, newLinesBefore, newLinesAfter);

        private void Log(string level, string text, string stage, int newLinesBefore, int newLinesAfter)
        {
            var line = new StringBuilder();
            line.Insert(0, Environment.NewLine, newLinesBefore);
            line.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{stage}] {text}");
            line.Insert(line.Length, Environment.NewLine, newLinesAfter);
            lock (_lockLog)
                File.AppendAllText(LogFilePath, line.ToString());
        }

        public bool IsAuthorized() => !string.IsNullOrWhiteSpace(UserName);

        public ELanguage GetLanguage() => Language;

        public string GetLanguageISO() => Language == ELanguage.English ? "en" : "ru";

        public Dictionary GetRestDictionaryInstance() => new Dictionary();

        public PackageRequest GetRestPackageRequestInstance() => new PackageRequest(this);

        /// <summary>The translations as the file holds them now.</summary>
        public LocalizationLibrary GetLocalizationLibraryInstance(string translationClass) => new LocalizationLibrary(translationClass);

        public void AddCallbackListener(IUtilsEvents callbackEvents)
        {
            lock (_listeners)
                _listeners.Add(callbackEvents);
        }

        /// <summary>The add-in's clear-cache command: every listener hears OnCacheClear.</summary>
        public void ClearCache()
        {
            LogDebug("Кэш очищен", "Cache");
            IUtilsEvents[] listeners;
            lock (_listeners)
                listeners = _listeners.ToArray();
            foreach (var listener in listeners)
                listener.OnCacheClear();
        }
    }
}
