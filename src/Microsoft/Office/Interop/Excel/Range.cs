/*
 * Declares Excel's Range as an IDispatch-only interface with the NumberFormatLocal property. The
 * property is read and written as a VARIANT and holds a cell's number format in the user's locale
 * notation.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("_Default")]
    [Guid("00020846-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Range : IEnumerable
    {
        [DispId(1097)]
        object NumberFormatLocal { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [DispId(1097)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [DispId(1097)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }

    }

}
