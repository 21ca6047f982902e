/*
 * Tests the add-in's function registration and the texts it answers before any data request,
 * through the ExcelFixture shared by the Excel collection. The session and ExcelHost's
 * registration table are shared between tests. Each test that unregisters functions or changes the
 * user, language or wizard flag therefore puts them back in a finally block.
 */
using System.Linq;
using Excel;
using GalnerelAddIn.Localization;
using Xunit;

namespace ObneRen.Tests
{
    /// <summary>Loading, registration and the answers given before any data is asked for.</summary>
    [Collection("Excel")]
    public class AddInTests
    {
        private readonly ExcelFixture _excel;

        public AddInTests(ExcelFixture excel)
        {
            _excel = excel;
        }

        [Fact]
        public void AutoOpenRegistersEveryFunctionAndRegisterFunctionsDoesItAgain()
        {
            Assert.Equal(232, ExcelSession.RegisteredFunctions().Count);
            var maturity = ExcelSession.Registration("GalnerelMaturityDate").FunctionAttribute;
            Assert.Equal(("Galnerel", "GalnerelHelp.chm!1", "GalnerelMaturityDate_description"), (maturity.Category, maturity.HelpTopic, maturity.Description));
            // Calling RegisterFunctions as a formula unregisters and re-registers everything. The
            // log shows both steps, and the count is 232 again afterwards because each name
            // replaces its old table entry.
            var log = _excel.LogDuring(() => Assert.Equal("TRUE", _excel.Calc("=RegisterFunctions()").Text));
            Assert.Contains("[UDF Start Unregistration]", log);
            Assert.Contains("[UDF Finish Registration]", log);
            Assert.Equal(232, ExcelSession.RegisteredFunctions().Count);
        }

        [Fact]
        public void UnregisterFunctionsRemovesEveryFunction()
        {
            _excel.Calc("UnregisterFunctions()");
            try
            {
                Assert.Empty(ExcelSession.RegisteredFunctions());
                // With no registration left for the name, ExcelHost.Evaluate answers #NAME?.
                Assert.Equal("#NAME?", _excel.Calc("GalnerelMaturityDate(\"RU000A0JX0J2\")").Text);
            }
            finally
            {
                // Registers again in finally, so tests that share the session still find the
                // functions even if an assertion failed.
                Initialization.RegisterFunctions();
            }
            Assert.Equal(232, ExcelSession.RegisteredFunctions().Count);
        }

        [Fact]
        public void SignedOutAndWizardAnswerTheirTextInTheChosenLanguage()
        {
            var addIn = _excel.Session.MainAddIn;
            try
            {
                addIn.UserName = null;
                // A null user name gives the not-authorized text in the current language, Russian,
                // until Language is switched to English.
                Assert.Equal("Пользователь не авторизован", _excel.Calc("GalnerelMaturityDate(\"RU000A0JX0J2\")").Text);
                addIn.Language = ELanguage.English;
                Assert.Equal("User is not authorized", _excel.Calc("GalnerelMaturityDate(\"RU000A0JX0J2\")").Text);
                _excel.Session.InFunctionWizard = true;
                Assert.Equal("Function wizard", _excel.Calc("GalnerelMaturityDate(\"RU000A0JX0J2\")").Text);
            }
            finally
            {
                addIn.UserName = "demo";
                addIn.Language = ELanguage.Russian;
                _excel.Session.InFunctionWizard = false;
            }
        }
    }
}
