using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Base of the Office dispatch interfaces. Its members are not used, so none are declared.
    /// </summary>
    [TypeIdentifier]
    [Guid("000C0300-0000-0000-C000-000000000046")]
    [ComImport]
    public interface _IMsoDispObj
    {
    }

}
