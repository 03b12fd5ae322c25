using System;
using BusinessLayer.Common;
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL.Wrappers;
using Xunit;

namespace MSIGenerator.Tests
{
    /// <summary>
    /// The view models the form pool holds for their callers, as the program joins them (the
    /// windows need WPF, which Mono lacks: the pool makes the view model, then the window fails).
    /// </summary>
    public class PoolsTests : IDisposable
    {
        public void Dispose()
        {
            Pools.Wrappers.Clear();
        }

        [Fact]
        public void RegularExpressionListOpenedFromTheSettingsHoldsItsRules()
        {
            ScreensTests.Open(() => Pools.Create(FormName.Configuration));
            var settings = Assert.IsType<ConfigurationWrapper>(Pools.GetWrapper(FormName.Configuration));

            ScreensTests.Open(() => settings.IniFilesRegExpCommand.Execute(null));

            var list = Assert.IsType<RegularExpressionListWrapper>(Pools.GetWrapper(FormName.RegularExpressionList));
            Assert.Same(settings.ConfigModel.IniFileRegExps, list.RegExps);
            Assert.Equal(RegExpType.IniFile, list.FormType);
        }
    }
}
