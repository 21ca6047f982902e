/*
 * Gives managed code a typed view of Excel's application object for three read-only settings that
 * govern how numbers are entered and shown: the decimal separator as a BSTR string, whether fixed
 * decimals are on, and how many places.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The Excel application object. Only the members used are declared.
    /// </summary>
    [TypeIdentifier]
    [Guid("000208D5-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Application : _Application
    {
        [DispId(1809)]
        string DecimalSeparator { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1809)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(655)]
        bool FixedDecimal { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(655)] get; }

        [DispId(656)]
        int FixedDecimalPlaces { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(656)] get; }
    }
}
