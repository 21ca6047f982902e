// Stand-in for the main COM add-in's library: the interface its add-in object offers to Excel's
// COMAddIns, and the events it raises on the listeners handed to it.
using GalnerelAddIn.Localization;
using GalnerelAddIn.REST;

namespace GalnerelAddIn.Libs.Com
{
    public interface IUtilsEvents
    {
        void OnCacheClear();
    }

    public interface IUtils
    {
        void LogDebug(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1);
        void LogWarn(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1);
        void LogError(string text, string stage = "", int newLinesBefore = 0, int newLinesAfter = 1);
        bool IsAuthorized();
        ELanguage GetLanguage();
        string GetLanguageISO();
        Dictionary GetRestDictionaryInstance();
        PackageRequest GetRestPackageRequestInstance();
        LocalizationLibrary GetLocalizationLibraryInstance(string translationClass);
        void AddCallbackListener(IUtilsEvents callbackEvents);
    }
}
