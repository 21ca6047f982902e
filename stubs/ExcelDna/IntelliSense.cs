// Plain stand-in for Excel-DNA's IntelliSense server: the tooltips it shows belong to Excel's
// user interface, which the Excel stand-in does not have.
namespace ExcelDna.IntelliSense
{
    public static class IntelliSenseServer
    {
        public static void Install() { }
        public static void Uninstall() { }
        public static void Refresh() { }
    }
}
