using System;
using System.IO;
using BusinessLayer.Common;
using BusinessLayer.Configurations;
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

        private static void Open(Action open)
        {
            try
            {
                open();
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is FileNotFoundException || ex is BadImageFormatException)
            {
                // Pools.Show and the windows need WPF, which Mono lacks
            }
        }

        [Fact]
        public void RegularExpressionListOpenedFromTheSettingsHoldsItsRules()
        {
            Open(() => Pools.Create(FormName.Configuration));
            var settings = Assert.IsType<ConfigurationWrapper>(Pools.GetWrapper(FormName.Configuration));

            Open(() => settings.IniFilesRegExpCommand.Execute(null));

            var list = Assert.IsType<RegularExpressionListWrapper>(Pools.GetWrapper(FormName.RegularExpressionList));
            Assert.Same(settings.ConfigModel.IniFileRegExps, list.RegExps);
            Assert.Equal(RegExpType.IniFile, list.FormType);
        }
    }
}
