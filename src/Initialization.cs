/*
 * Startup and shutdown hooks for an Excel-DNA add-in, plus registration of its worksheet functions
 * with localized text. AutoOpen runs each startup step through SafeQuery, which logs the step,
 * runs it and, on an exception, shows a message box and logs the error without stopping later
 * steps. The queue has to be created before its inspector, because the inspector's worker reads
 * that queue. RegisterFunctions clears earlier registrations, fills in text from the COM-supplied
 * "Functions" dictionary, registers everything and refreshes IntelliSense.
 */
using ExcelDna.Integration;
using ObneRen.Libs;
using ObneRen.Libs.Com;
using ObneRen.Groups;
using ObneRen.Libs.TaskQueue;
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Registration;
using ExcelDna.IntelliSense;
using System.Windows.Forms;
using GalnerelAddIn.Localization;

namespace ObneRen
{
    /// <summary>
    /// Класс, реализующий интерфейс надстройки Excel - IExcelAddIn.
    /// Необходим для служебных действий при загрузке и отключении надстройки Excel
    /// </summary>
    public class Initialization : IExcelAddIn
    {
        /// <summary>
        /// Событие, вызываемое при загрузке надстройки Excel
        /// </summary>
        public void AutoOpen()
        {
            // SafeQuery catches failures of each step itself, so this handler only sees exceptions
            // raised outside those guarded calls, for example while SafeQuery shows its own
            // message box.
            try
            {
                // With no action, SafeQuery only writes this message to the debug log and returns.
                SafeQuery(messageStart: "Подготавливаем к работе UDF");
                SafeQuery(() => ErrorHandler.Initialize(), "Инициализуем класс обработчика ошибок для UDF");
                SafeQuery(() => IntelliSenseServer.Install(), "Инициализуем всплывающие подсказки в функциях");
                // Order matters: CreateInspectorIfNotExist starts a worker that reads the queue
                // created here.
                SafeQuery(() => Queue.CreateQueueIfNotExist(), "Создаем очередь запросов");
                SafeQuery(() => Queue.CreateInspectorIfNotExist(), "Создаем инспектора запросов");
                SafeQuery(() => PackageRequest.Start(), "Запускаем поток для обработки пакетных запросов");
                SafeQuery(() => RegisterFunctions(), "Регистрируем пользовательские функции");
            }
            catch (Exception ex)
            {
                string newLine = Environment.NewLine;
                string text = $"Error loading COM AddIn:{newLine}{ex.Message}{newLine}{newLine}{ex.StackTrace}";
                MessageBox.Show(text, "Galnerel AutoOpen Error", MessageBoxButtons.OK,
                                                MessageBoxIcon.Error);
                // Logging goes through the COM object, which may be what failed, so its errors are
                // swallowed to keep AutoOpen from throwing.
                try
                {
                    Utils.GetInstance().LogError(text, "UDF Initialization");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Событие, вызываемое при отключении надстройки Excel
        /// </summary>
        public void AutoClose()
        {
            // Each step is wrapped separately, so a failure to stop the request thread still lets
            // IntelliSense be uninstalled.
            SafeQuery(() => PackageRequest.Stop());
            SafeQuery(() => IntelliSenseServer.Uninstall());
        }

        /// <summary>
        /// Регистрация всех функций
        /// </summary>
        [ExcelFunction(IsHidden = true)]
        public static void RegisterFunctions()
        {
            // Clearing first lets this hidden command be run again without leaving the previous
            // registrations in place.
            UnregisterFunctions();

            Utils.GetInstance().LogDebug(text: "Регистрируем функции", stage: "UDF Start Registration");

            // Materialised once so the attribute changes made in the loop below are on the same
            // objects passed to ExcelRegistration.RegisterFunctions.
            var functions = ExcelRegistration.GetExcelFunctions().ToList();

            // Language and dictionary come from the COM object through Utils.Invoke, which logs
            // and rethrows, so a COM failure aborts registration and is reported by SafeQuery.
            ELanguage language = Utils.GetInstance().GetLanguage();
            LocalizationDictionary functionsDictionary = Utils.GetInstance().GetLocalizationLibraryInstance("Functions").GetDictionary(language);
            string functionsCategory = functionsDictionary.GetTranslation("wizard_category");
            string helpFile = functionsDictionary.GetTranslation("help_file");

            foreach (ExcelFunctionRegistration function in functions)
            {
                function.FunctionAttribute.IsExceptionSafe = false;
                function.FunctionAttribute.ExplicitRegistration = true;
                function.FunctionAttribute.SuppressOverwriteError = true;

                string functionName = function.FunctionAttribute.Name;
                string functionTopic = function.FunctionAttribute.HelpTopic;

                // Keys are built from the registered name, e.g. a function named F reads
                // F_description; every function gets the same category string.
                string functionDescriptionKey = $"{functionName}_description";
                string functionDescription = functionsDictionary.GetTranslation(functionDescriptionKey);

                function.FunctionAttribute.Description = functionDescription;
                function.FunctionAttribute.Category = functionsCategory;
                // Only functions that declare a help topic get one; a help file H and topic T
                // become H!T.
                if (!string.IsNullOrEmpty(functionTopic))
                {
                    function.FunctionAttribute.HelpTopic = $"{helpFile}!{functionTopic}";
                }

                // Локализация аргументов функций
                foreach (ExcelParameterRegistration parameter in function.ParameterRegistrations)
                {
                    // Argument keys add the argument name, e.g. argument x of F reads
                    // F_x_description.
                    string parameterDescriptionKey = $"{functionName}_{parameter.ArgumentAttribute.Name}_description";
                    string parameterDescription = functionsDictionary.GetTranslation(parameterDescriptionKey);
                    parameter.ArgumentAttribute.Description = parameterDescription;
                    parameter.ArgumentAttribute.AllowReference = true;
                }
            }

            ExcelRegistration.RegisterFunctions(functions);

            Utils.GetInstance().LogDebug(text: "Регистрация функций закончена", stage: "UDF Finish Registration");

            IntelliSenseServer.Refresh();
        }

        /// <summary>
        /// Отключение функций
        /// </summary>
        [ExcelFunction(IsHidden = true)]
        public static void UnregisterFunctions()
        {
            Utils.GetInstance().LogDebug(text: "Отключаем зарегистрированные функции", stage: "UDF Start Unregistration");
            foreach (ExcelFunctionRegistration function in ExcelRegistration.GetExcelFunctions().ToList())
            {
                // Uses the same discovered function list as RegisterFunctions, so both work on one
                // set of names.
                UnregisterFunction(function.FunctionAttribute.Name);
            }
            Utils.GetInstance().LogDebug(text: "Отключили зарегистрированные функции", stage: "UDF Finish Unregistration");
        }

        /// <summary>
        /// Removes one function through the Excel C API: the registration id is found by evaluating
        /// the name, the name is cleared with xlfSetName and the id is unregistered. A command
        /// entry with the same name, pointing at the XLL's xlAutoRemove export, is then registered
        /// and released the same way.
        /// </summary>
        private static void UnregisterFunction(string name)
        {
            var xllName = XlCall.Excel(XlCall.xlGetName);
            var registeredId = XlCall.Excel(XlCall.xlfEvaluate, name);
            XlCall.Excel(XlCall.xlfSetName, name);
            XlCall.Excel(XlCall.xlfUnregister, registeredId);
            object[] registerArgs =
            {
                xllName,
                "xlAutoRemove",
                "I",
                name,
                ExcelMissing.Value,
                2
            };
            // The last register argument, 2, makes the entry a command rather than a worksheet
            // function.
            var handle = XlCall.Excel(XlCall.xlfRegister, registerArgs);
            XlCall.Excel(XlCall.xlfSetName, name);
            XlCall.Excel(XlCall.xlfUnregister, handle);
        }

        /// <summary>
        /// Both arguments are optional: a message is logged first when given, then the action runs.
        /// An exception from the action is reported by message box and error log and not rethrown,
        /// so callers carry on to their next step.
        /// </summary>
        private static void SafeQuery(Action func = null, string messageStart = null)
        {
            if (!string.IsNullOrEmpty(messageStart))
            {
                try
                {
                    Utils.GetInstance().LogDebug(text: messageStart, stage: "UDF Initialization");
                }
                catch(Exception)
                {
                }
            }
            
            if (func == null)
            {
                return;
            }

            try
            {
                func();
            }
            catch (Exception ex)
            {
                string newLine = Environment.NewLine;
                string text = $"Error COM AddIn:{newLine}{ex.Message}{newLine}{newLine}{ex.StackTrace}";
                MessageBox.Show(text, "Galnerel COM Error", MessageBoxButtons.OK,
                                                MessageBoxIcon.Error);
                try
                {
                    Utils.GetInstance().LogError(text: text, stage: "UDF Initialization");
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
