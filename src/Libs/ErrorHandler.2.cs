/*
 * Installs an ExcelDna handler, at most once per process, that logs any exception escaping a
 * worksheet function. The handler passes the exception object back as that function's result.
 */
using ObneRen.Libs.Com;
using System;
using ExcelDna.Integration;

namespace ObneRen.Libs
{
    public static class ErrorHandler
    {
        static bool _isInitialized = false;
        public static void Initialize()
        {
            // The static flag turns repeated calls into no-ops, so only one handler is ever
            // registered.
            if (_isInitialized)
                return;

            Utils.GetInstance().GetLoggerInstance()
                .Debug(@"Инициализуем класс обработчика ошибок для UDF", "UDF Error Handler Init");

            ExcelIntegration.RegisterUnhandledExceptionHandler(UnhandledExceptionHandler);

            _isInitialized = true;
        }

        static object UnhandledExceptionHandler(object ex)
        {
            try {
                Utils.GetInstance().GetLoggerInstance()
                    .Error(ex.ToString(), "UDF UnhandledException");
            } catch (Exception exc) {
                Utils.GetInstance().GetLoggerInstance()
                    .Fatal(exc.ToString(), "UDF UnhandledException");
            }

            return ex;
        }
    }
}
