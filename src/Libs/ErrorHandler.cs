using ExcelDna.Integration;
using System;
using ObneRen.Libs.Com;

namespace ObneRen.Libs
{
    /// <summary>
    /// Класс, необходимый для корректного вывода ошибок в функциях Excel
    /// </summary>
    public static class ErrorHandler
    {
        private static bool _isInitialized = false;
        
        public static void Initialize()
        {
            // Makes repeated calls harmless. The flag is set even when registration throws, so a
            // failed registration is not retried.
            if (_isInitialized)
            {
                return;
            }

            try
            {
                ExcelIntegration.RegisterUnhandledExceptionHandler(ex => UnhandledExceptionHandler(ex));
            }
            catch (Exception) { }

            _isInitialized = true;
        }

        /// <summary>
        /// Перехват ошибки здесь, чтобы ошибка не прерывала работу надстройки в целом
        /// Печать ошибки в лог вместо непонятного уведомления в Excel
        /// Еще вариант - печать ошибки в ячейку. Но нужно обладать знаниями для слежения за изменениями в ячейке функции
        /// </summary>
        /// <param name="ex">Объект ошибки</param>
        private static object UnhandledExceptionHandler(object ex)
        {
            // Every exception that escapes a worksheet function is logged here and the exception
            // object is returned as the function's result.
            Utils.GetInstance().LogError(text: ex.ToString(), stage: "UDF UnhandledException");
            return ex;
        }
    }
}
