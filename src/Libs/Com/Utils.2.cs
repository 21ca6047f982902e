/*
 * Gives the Excel-DNA UDF side a lazily created singleton that reaches the add-in loaded in the
 * running Excel as a COM add-in, and passes on requests for its shared objects: REST clients, the
 * logger, translation dictionaries, and the authorization and language state. Each instance method
 * goes through GetComObject, which finds the COM add-in by name, casts its exposed object to
 * IUtils and caches it. A failure in any forwarding call is written with Logger.WriteCriticalLog
 * to the log path cached from the first logger obtained, then rethrown. The private constructor
 * already asks for a logger, so the first GetInstance call resolves the COM object and fills the
 * log path.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using GalnerelAddIn;
using GalnerelAddIn.Libs.Com;
using GalnerelAddIn.REST;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace ObneRen.Libs.Com
{
    public class Utils
    {
        /// <summary>
        /// Shared instance, set only after the constructor completes without throwing.
        /// </summary>
        private static Utils _instance;

        /// <summary>
        /// Cached proxy; it stays null until a lookup yields an object, so a failed lookup is tried
        /// again on the next call.
        /// </summary>
        private IUtils _comObject;

        /// <summary>
        /// Stays at its initial value until GetLoggerInstance first gets a logger, so a failed COM
        /// lookup during construction is logged with that initial path.
        /// </summary>
        private string _logFilePath = "";

        private Utils()
        {
            // Asking for the logger here forces the COM lookup and fills the log path during
            // construction; if this throws, _instance stays null and the next GetInstance call
            // tries again.
            GetLoggerInstance().Debug(
                "Класс для COM взаимодействия успешно инициализирован", "UDF COM");
        }

        public static Utils GetInstance()
        {
            // The first call constructs the object and stores it; later calls return that same
            // object.
            return _instance ?? (_instance = new Utils());
        }

        public bool IsAuthorized()
        {
            try
            {
                return GetComObject().IsAuthorized();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении статуса авторизации", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                // A bare throw rethrows the original exception with its stack trace to the UDF
                // caller after logging.
                throw;
            }
        }

        public string GetLanguageISO()
        {
            try
            {
                return GetComObject().GetLanguageISO();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении текущего языка надстройки", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public MutualFunds GetRestMutualFundsInstance()
        {
            try
            {
                return GetComObject().GetRestMutualFundsInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта MutualFunds", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public Stocks GetRestStocksInstance()
        {
            try
            {
                return GetComObject().GetRestStocksInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта Stocks", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public Emissions GetRestEmissionsInstance()
        {
            try
            {
                return GetComObject().GetRestEmissionsInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта Emissions", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public Emitents GetRestEmitentsInstance()
        {
            try
            {
                return GetComObject().GetRestEmitentsInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта RestIndexes", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public BondCalc GetRestBondCalcInstance()
        {
            try
            {
                return GetComObject().GetRestBondCalcInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта RestBondCalc", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public GalnerelAddIn.REST.Dictionary GetRestDictionaryInstance()
        {
            try
            {
                return GetComObject().GetRestDictionaryInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта RestDictionary", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public ETF GetRestETFInstance()
        {
            try
            {
                return GetComObject().GetRestETFInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта RestETF", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public Indexes GetRestIndexesInstance()
        {
            try
            {
                return GetComObject().GetRestIndexesInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта RestIndexes", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public FinReports GetFinReportsInstance()
        {
            try
            {
                return GetComObject().GetRestFinReportsInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта RestIndexes", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        /// <summary>
        /// Besides returning the add-in's logger, this stamps it with the names of the methods and
        /// classes found on the current call stack.
        /// </summary>
        public Logger GetLoggerInstance()
        {
            Logger result;
            try
            {
                result = GetComObject().GetLoggerInstance();
                // Only the first successful call fills the path; after that, critical logs in this
                // class use the path reported by that first logger.
                if (_logFilePath == string.Empty)
                {
                    _logFilePath = result.GetLogFilePath();
                }
                // These defaults are sent when a frame is missing or the stack lookup fails.
                var callingMethod = "UnknownMethodBase";
                var upperCallingMethod = "UnknownMethodParent";
                var callingClass = "UnknownClassBase";
                var upperCallingClass = "UnknownClassParent";
                // Errors in stack inspection are swallowed, so a failed lookup does not fail the
                // logger request; whatever names were already set are passed on.
                try
                {
                    var stackTrace = new StackTrace();
                    // Frame 0 is this method and frame 1 its direct caller, so frames 2 and 3 are
                    // the two callers above that; when called from the constructor, for example,
                    // they are GetInstance and the code that called GetInstance.
                    var calledFromFrame = stackTrace.GetFrame(2);
                    var calledFromUpperFrame = stackTrace.GetFrame(3);
                    // GetFrame returns null when the index is past the top of the stack, as for a
                    // shallow call chain.
                    if (calledFromFrame != null)
                    {
                        var callMethod = calledFromFrame.GetMethod();
                        callingMethod = callMethod.Name;
                        // ReflectedType can be null, and then a null class name is passed instead
                        // of the default.
                        callingClass = callMethod.ReflectedType?.Name;
                    }
                    if (calledFromUpperFrame != null)
                    {
                        var upperCallMethod = calledFromUpperFrame.GetMethod();
                        upperCallingMethod = upperCallMethod.Name;
                        upperCallingClass = upperCallMethod.ReflectedType?.Name;
                    }
                }
                catch (Exception)
                {
                }
                // The names are set on the logger before it is returned, ahead of the caller's
                // next log call.
                result.SetStackTraceData(callingMethod, upperCallingMethod, callingClass, upperCallingClass);
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта Logger", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }

            return result;
        }
        /// <summary>
        /// A null translationClass, the default, is passed on to the add-in unchanged.
        /// </summary>
        public GalnerelAddIn.I18N.Dictionary GetDictionaryInstance(string translationClass = null)
        {
            try
            {
                return GetComObject().GetDictionaryInstance(translationClass);
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта Dictionary", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        public PackageRequest GetRestPackageRequestInstance()
        {
            try
            {
                return GetComObject().GetRestPackageRequestInstance();
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта RestPackageRequest", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }
        }
        private IUtils GetComObject()
        {
            // After the first successful lookup, every later call reuses the cached proxy without
            // contacting Excel.
            if (_comObject != null)
            {
                return _comObject;
            }

            // Declared as object because COMAddIns.Item takes its index by ref as an object.
            object name = "GalnerelAddIn";
            // ExcelDnaUtil.Application is the Excel instance hosting this add-in, cast to the
            // interop Application type.
            var excel = (Application)ExcelDnaUtil.Application;
            try
            {
                var galnerelAddIn = excel.COMAddIns.Item(ref name);
                // If the add-in exposes no object, the cast yields null, null is cached and
                // returned, and the caller's call on it fails inside its own try, so that error is
                // logged there; the lookup is repeated next time.
                _comObject = (IUtils)galnerelAddIn.Object;
            }
            catch (Exception)
            {
                Logger.WriteCriticalLog(_logFilePath,
                    "Ошибка при получении объекта IUtils", "UDF COM:" + MethodBase.GetCurrentMethod().Name);
                throw;
            }

            return _comObject;
        }
    }
}
