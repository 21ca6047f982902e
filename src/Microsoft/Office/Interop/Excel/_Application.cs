/*
 * Declares three members of Excel's application interface: the default string property, the
 * International settings indexer and the COMAddIns collection.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [TypeIdentifier]
    [Guid("000208D5-0000-0000-C000-000000000046")]
    [ComImport]
    public interface _Application
    {
        [DispId(0)]
        string _Default { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// LCIDConversion(1) makes the marshaler insert the current thread's locale ID as the
        /// second unmanaged argument, so callers pass only Index.
        /// </summary>
        [IndexerName("International")]
        [DispId(362)]
        object this[[MarshalAs(UnmanagedType.Struct)][Optional][In] object Index] { [MethodImpl(MethodImplOptions.InternalCall)] [LCIDConversion(1)] [DispId(362)] [return: MarshalAs(UnmanagedType.Struct)] get; }

        [DispId(1796)]
        Microsoft.Office.Core.COMAddIns COMAddIns { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1796)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
