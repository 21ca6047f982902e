/*
 * Status and value pair that every packaged REST call returns. Callers use it to decide whether to
 * convert a value, fall back to another call, or show a translated status message.
 */
using System;
using ExcelDna.Integration;

namespace ObneRen.Groups
{
    public struct RestFuncResult
    {
		public ERestFuncStatus Status;
		public object Value;

		/// <summary>
		/// Each read builds a new ExcelError instance that carries Excel's #VALUE! error.
		/// </summary>
		public static RestFuncResult Error { get { return new RestFuncResult(ERestFuncStatus.ExcelError, ExcelError.ExcelErrorValue); } }

		public RestFuncResult(ERestFuncStatus status)
		{
			this.Status = status;
			this.Value = null;
		}

		public RestFuncResult(ERestFuncStatus status, object value)
		{
			this.Status = status;
			this.Value = value;
		}
		/// <summary>
		/// Status values are combined as bit flags here, so several statuses can be tested with one
		/// mask.
		/// </summary>
		private static ERestFuncStatus _statusesWithErrorMessage = ERestFuncStatus.UserNotAuthorized | ERestFuncStatus.InFunctionWizard | ERestFuncStatus.FetchingData | ERestFuncStatus.NoData | ERestFuncStatus.Timeout | ERestFuncStatus.ServerError;
		public bool HasErrorMessage()
		{
			// True when the status shares any bit with the mask; Unknown, HasData, Success and
			// ExcelError are not in it.
			return (this.Status & _statusesWithErrorMessage) != 0;
		}
		/// <summary>
		/// Returns an empty key for statuses that need no message. A status value not listed below,
		/// such as a combination of flags, throws ArgumentException.
		/// </summary>
		public string GetStatusTranslationKey()
		{
			switch (this.Status)
			{
				case ERestFuncStatus.HasData:
				case ERestFuncStatus.Success:
				case ERestFuncStatus.ExcelError:
					return String.Empty;
				case ERestFuncStatus.Unknown:
					return "unknown_error";
				case ERestFuncStatus.UserNotAuthorized:
					return "user_not_authorized";
				case ERestFuncStatus.InFunctionWizard:
					return "in_function_wizard";
				case ERestFuncStatus.FetchingData:
					return "fetching_data";
				case ERestFuncStatus.NoData:
					return "no_data";
				case ERestFuncStatus.Timeout:
					return "timeout";
				case ERestFuncStatus.ServerError:
					return "error";
				default:
					throw new ArgumentException();
			}
		}
    }
}
