/*
 * Declares Office's collection of COM add-ins. It supports foreach through IEnumerable and has
 * Item as its default member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier]
    [DefaultMember("Item")]
    [Guid("000C0339-0000-0000-C000-000000000046")]
    [ComImport]
    public interface COMAddIns : _IMsoDispObj, IEnumerable
    {
        /// <summary>
        /// Index is marshaled by reference as a VARIANT, so it can carry any COM-compatible value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        COMAddIn Item([In][MarshalAs(UnmanagedType.Struct)] ref object Index);
    }

}
