using System;

namespace ObneRen.Groups
{
    /// <summary>
    /// Статус операции при работе с REST фукциями
    /// </summary>
    [Flags]
    public enum ERestFuncStatus
    {
        Unknown = 0,
        /// <summary>
        /// Each status is its own bit, but the shown code sets and compares only one status at a
        /// time.
        /// </summary>
        HasData = 1 << 0,
        Success = 1 << 1,
        UserNotAuthorized = 1 << 2,
        InFunctionWizard = 1 << 3,
        ExcelError = 1 << 4,
        FetchingData = 1 << 5,
        NoData = 1 << 6,
        Timeout = 1 << 7,
        ServerError = 1 << 8
    }
}
