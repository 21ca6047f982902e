/*
 * Declares two members of Office's COM add-in interface. ComImport with this Guid and
 * TypeIdentifier lets the runtime treat it as the same type as Office's own declaration, and calls
 * are dispatched by the given DispIds.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier]
    [DefaultMember("Description")]
    [Guid("000C033A-0000-0000-C000-000000000046")]
    [ComImport]
    public interface COMAddIn : _IMsoDispObj
    {
        [DispId(0)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Object passes as an IDispatch pointer both ways, so an assigned value must be
        /// COM-visible.
        /// </summary>
        [DispId(7)]
        object Object { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(7)] [return: MarshalAs(UnmanagedType.IDispatch)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(7)] [param: In] [param: MarshalAs(UnmanagedType.IDispatch)] set; }

    }

}
