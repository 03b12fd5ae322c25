using System;
using BusinessLayer.Common;
using MSIGeneratorWPF;
using MSIGeneratorWPF.BAL;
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

        [Theory]
        [InlineData(RegExpType.AppSetting, "Name")]
        [InlineData(RegExpType.IniFile, "FileExtention")]
        public void RuleDialogTakesTheListsTypeAndTheEditedRulesChoices(RegExpType type, string appliedTo)
        {
            ScreensTests.Open(() => Pools.Create(FormName.Configuration));
            var settings = Assert.IsType<ConfigurationWrapper>(Pools.GetWrapper(FormName.Configuration));
            ScreensTests.Open(() => (type == RegExpType.IniFile ? settings.IniFilesRegExpCommand : settings.AppSettingRegExpCommand).Execute(null));
            var list = Assert.IsType<RegularExpressionListWrapper>(Pools.GetWrapper(FormName.RegularExpressionList));

            // The list window's Add (no rule selected), then its Edit of an exclusion rule (the first step of their Pools.Show);
            // each dialog's close drops its view model.
            ScreensTests.Open(() => Pools.Create(FormName.RegularExpressionAddEdit));
            var added = Assert.IsType<RegularExpressionAddEditWrapper>(Pools.GetWrapper(FormName.RegularExpressionAddEdit));
            Pools.Wrappers.Remove(FormName.RegularExpressionAddEdit);
            list.SelectedRegExp = new RegularExpression(type, "Exclusion", appliedTo, "x", string.Empty);
            ScreensTests.Open(() => Pools.Create(FormName.RegularExpressionAddEdit));
            var edited = Assert.IsType<RegularExpressionAddEditWrapper>(Pools.GetWrapper(FormName.RegularExpressionAddEdit));

            Assert.Equal((int)type, added.SelectedRegExpType);
            Assert.Contains(appliedTo, added.AppliedToTypes);
            Assert.Equal("Exclusion", edited.Incl[edited.SelectedIncl]);
            Assert.Equal(appliedTo, edited.AppliedToTypes[edited.SelectedAppliedTo]);
        }
    }
}
