/*
 * Sets the add-in up when Excel loads it and removes IntelliSense when Excel unloads it. On open
 * it hooks the unhandled-exception logger and starts the IntelliSense server. It then re-registers
 * every function ExcelDna discovers, using translated descriptions. Next it creates the task
 * queue, and only after that the background inspector, whose worker reads the queue as soon as it
 * runs. Registration first unregisters each discovered name through the Excel C API, so a repeated
 * call replaces earlier registrations instead of adding to them.
 */
using System.Collections.Generic;
using System.Linq;
using ObneRen.Libs.Com;
using ObneRen.Libs.TaskQueue;
using ExcelDna.Integration;
using ExcelDna.Registration;
using ExcelDna.IntelliSense;
using GalnerelAddIn.I18N;

namespace ObneRen
{
    public class Initialization : IExcelAddIn
    {
        public void AutoOpen() {
            Utils.GetInstance().GetLoggerInstance().Debug(@"Подготавливаем к работе UDF", "UDF Initialization");
            Libs.ErrorHandler.Initialize();
            IntelliSenseServer.Install();
            RegisterFunctions();
            Queue.CreateQueueIfNotExist();
            Queue.CreateInspectorIfNotExist();
        }

        public void AutoClose() {
            IntelliSenseServer.Uninstall();
        }

        [ExcelFunction(IsHidden = true)]
        public static void RegisterFunctions() {
            UnregisterFunctions();
            Utils.GetInstance().GetLoggerInstance()
                 .Debug(@"Регистрируем функции", "UDF Start Registration");

            // The registrations are materialised into a list so that the attribute changes made
            // below apply to the same objects that are passed to
            // ExcelRegistration.RegisterFunctions.
            var functionRegistrations = ExcelRegistration.GetExcelFunctions().ToList();
            foreach (var fr in functionRegistrations) {
                fr.FunctionAttribute.IsExceptionSafe = false;
                // With explicit registration, these functions are registered by the call at the
                // end of this method.
                fr.FunctionAttribute.ExplicitRegistration = true;
                fr.FunctionAttribute.SuppressOverwriteError = true;
                 var funcName = fr.FunctionAttribute.Name;
                 var helpContext = fr.FunctionAttribute.HelpTopic;
                 // Descriptions come from the "Functions" section, keyed by function name and
                 // always requested in Russian. For example, a function FOO looks up
                 // "FOO_description". The category uses the overload without a language.
                 var funcDescription =
                    Utils.GetInstance().GetDictionaryInstance().GetTranslation("Functions",
                        funcName + "_description", ELanguage.rus);
                 var funcWizardCategory =
                    Utils.GetInstance().GetDictionaryInstance().GetTranslation("Functions", "wizard_category");
                fr.FunctionAttribute.Description = funcDescription;
                fr.FunctionAttribute.Category = funcWizardCategory;
                // A help topic is set only for functions that already carry one, and it is
                // rewritten as "file!topic". For example, topic T with help file F gives "F!T".
                if (!string.IsNullOrEmpty(helpContext)) {
                    var helpFileName = Utils.GetInstance().GetDictionaryInstance().GetTranslation("Functions", "help_file");
                    fr.FunctionAttribute.HelpTopic = helpFileName + "!" + helpContext;
                }
                foreach (var par in fr.ParameterRegistrations) {
                    // Parameter keys join the function and argument names, so FOO with argument x
                    // looks up "FOO_x_description". AllowReference lets arguments arrive as
                    // references instead of being converted to values first.
                    var paramDescription = Utils.GetInstance().GetDictionaryInstance()
                        .GetTranslation("Functions", funcName + "_" + par.ArgumentAttribute.Name + "_description", ELanguage.rus);
                    par.ArgumentAttribute.Description = paramDescription;
                    par.ArgumentAttribute.AllowReference = true;
                }
            }
            ExcelRegistration.RegisterFunctions(functionRegistrations);
            Utils.GetInstance().GetLoggerInstance()
                .Debug(@"Регистрация функций закончена", "UDF Finish Registration");
            // Refreshed after registration so that IntelliSense picks up the descriptions just
            // assigned.
            IntelliSenseServer.Refresh();
        }

        private static void UnregisterFunctions() {
            Utils.GetInstance().GetLoggerInstance()
                .Debug(@"Отключаем зарегистрированные функции", "UDF Start Unregistration");
            var functionRegistrations = ExcelRegistration.GetExcelFunctions().ToList();
            foreach (var function in functionRegistrations) {
                UnregisterFunction(function.FunctionAttribute.Name);
            }
            Utils.GetInstance().GetLoggerInstance()
                .Debug(@"Отключили зарегистрированные функции", "UDF Finish Unregistration");
        }

        /// <summary>
        /// Gets the function's registration id by evaluating its name, clears the defined name
        /// (xlfSetName with no value) and unregisters the id. It then registers xlAutoRemove as a
        /// command (macro type 2) under the same name and immediately clears and unregisters that
        /// placeholder as well.
        /// </summary>
        private static void UnregisterFunction(string name) {
            var xllName = XlCall.Excel(XlCall.xlGetName);
            var registeredId = XlCall.Excel(XlCall.xlfEvaluate, name);
            XlCall.Excel(XlCall.xlfSetName, name);
            XlCall.Excel(XlCall.xlfUnregister, registeredId);
            var handle = XlCall.Excel(XlCall.xlfRegister,
                xllName,
                "xlAutoRemove",
                "I",
                name,
                ExcelMissing.Value,
                2);
            XlCall.Excel(XlCall.xlfSetName, name);
            XlCall.Excel(XlCall.xlfUnregister, handle);
        }
    }
}
