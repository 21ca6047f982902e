/*
 * Singleton gateway from the worksheet functions to the object exposed by a COM add-in loaded in
 * Excel. That object is looked up on first use, cached, and given a listener whose OnCacheClear
 * forwards to Groups.Includes.Main.ClearCache. The Log methods swallow every failure, including
 * failure to reach the COM object, while the getters go through Invoke, which logs an error and
 * rethrows. Constructing the singleton already logs, so the first GetInstance call attempts the
 * COM lookup.
 */
using GalnerelAddIn.Libs.Com;
using GalnerelAddIn.Localization;
using GalnerelAddIn.REST;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObneRen.Libs.Com
{
    public class Utils
    {
        /// <summary>
        /// Обработчик событий из COM-компонента
        /// </summary>
        [ComVisible(true)]
        public class VelvevikAddInEventsListener : IUtilsEvents
        {
            /// <summary>
            /// Called back by the COM object through IUtilsEvents once the listener has been
            /// registered in GetComObject.
            /// </summary>
            public void OnCacheClear()
            {
                Groups.Includes.Main.ClearCache();
            }
        }

        protected static string _logFilePath = string.Empty;

        /// <summary>
        /// Экземпляр класса
        /// </summary>
        private static Utils _instance;
        /// <summary>
        /// COM-объект основной библиотеки
        /// </summary>
        private IUtils _comObject;
        /// <summary>
        /// Обработчик COM-объекта
        /// </summary>
        private VelvevikAddInEventsListener _listener = new VelvevikAddInEventsListener();

        /// <summary>
        /// Инициализировать основные свойства
        /// </summary>
        private Utils()
        {
            // LogDebug calls GetComObject, so creating the instance attempts the COM lookup; if it
            // fails, the error is swallowed, _comObject stays null and the lookup is retried on
            // the next call. The _listener field is initialized before this body runs.
            LogDebug(text: $"Класс для COM взаимодействия успешно инициализирован", stage: "UDF COM");
        }

        /// <summary>
        /// Сгенерировать экземпляр класса
        /// </summary>
        /// <returns>Сгенерированный экзепляр класса</returns>
        public static Utils GetInstance()
        {
            return _instance ?? (_instance = new Utils());
        }

        public void LogDebug(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1)
        {
            try
            {
                // Any exception, including one from locating the COM object, is swallowed, so
                // logging never throws.
                GetComObject().LogDebug(text: text, stage: stage, newLinesBefore: newLinesBefore, newLinesAfter: newLinesAfter);
            }
            catch
            {
            }
        }

        public void LogWarn(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1)
        {
            try
            {
                GetComObject().LogWarn(text: text, stage: stage, newLinesBefore: newLinesBefore, newLinesAfter: newLinesAfter);
            }
            catch
            {
            }
        }

        public void LogError(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1)
        {
            try
            {
                GetComObject().LogError(text: text, stage: stage, newLinesBefore: newLinesBefore, newLinesAfter: newLinesAfter);
            }
            catch
            {
            }
        }

        public bool IsAuthorized()
        {
            // The current method's name is passed, so the error log stage reads e.g. "UDF COM:
            // IsAuthorized".
            return Invoke<bool>(() => GetComObject().IsAuthorized(), "Ошибка при получении статуса авторизации", MethodBase.GetCurrentMethod().Name);
        }

        public ELanguage GetLanguage()
        {
            return Invoke<ELanguage>(() => GetComObject().GetLanguage(), "Ошибка при получении текущего языка надстройки", MethodBase.GetCurrentMethod().Name);
        }

        public string GetLanguageISO()
        {
            return Invoke<string>(() => GetComObject().GetLanguageISO(), "Ошибка при получении текущего языка надстройки", MethodBase.GetCurrentMethod().Name);
        }

        public Dictionary GetRestDictionaryInstance()
        {
            return Invoke<Dictionary>(() => GetComObject().GetRestDictionaryInstance(), "Ошибка при получении объекта Rest Dictionary", MethodBase.GetCurrentMethod().Name);
        }

        public PackageRequest GetRestPackageRequestInstance()
        {
            return Invoke<PackageRequest>(() => GetComObject().GetRestPackageRequestInstance(), "Ошибка при получении объекта Rest PackageRequest", MethodBase.GetCurrentMethod().Name);
        }

        public LocalizationLibrary GetLocalizationLibraryInstance(string translationClass)
        {
            return Invoke<LocalizationLibrary>(() => GetComObject().GetLocalizationLibraryInstance(translationClass: translationClass), "Ошибка при получении объекта LocalizationLibrary", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Получить COM-объект библиотеки
        /// </summary>
        /// <returns>COM-объект библиотеки</returns>
        private IUtils GetComObject()
        {
            // Only the first successful lookup does the work and registers the listener; later
            // calls return the cached object.
            if (_comObject != null)
            {
                return _comObject;
            }

            // Passed as an object because COMAddIns.Item takes its index by reference.
            object addInName = "GalnerelAddIn";
            Microsoft.Office.Interop.Excel.Application application = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            try
            {
                dynamic comAddIn = application.COMAddIns.Item(ref addInName);

                // The add-in's Object property is cast to IUtils; if the add-in is not found or
                // does not expose that interface, the exception leaves _comObject null.
                _comObject = (IUtils)comAddIn.Object;

                // Регистрация обработчика событий COM-компонента
                _comObject.AddCallbackListener(callbackEvents: _listener);
            }
            catch (Exception ex)
            {
                // The failure is passed on: the Log methods swallow it, and Invoke logs and
                // rethrows it.
                throw ex;
            }

            return _comObject;
        }

        private T Invoke<T>(Func<object> func, string error, string funcName)
        {
            try
            {
                // A COM failure and a result that cannot be cast to T both end in the catch; the
                // error is logged under stage "UDF COM: <method>" and the original exception is
                // rethrown.
                return (T)func();
            }
            catch (Exception)
            {
                LogError(error, $"UDF COM: {funcName}");
                throw;
            }
        }
    }
}
