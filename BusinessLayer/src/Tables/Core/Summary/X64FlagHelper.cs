using System;
using System.Linq;
using BusinessLayer.Tables.Registry.ParseStrategies;
using DataLayer;
using MSILayer;
using VALVINEX.Common.MsiDllWrapper;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Summary
{
    /// <summary>
    /// Tells whether the package must be marked x64: a new 64-bit component needs it, and so
    /// does a 64-bit package that was installed while the changes were captured.
    /// </summary>
    internal class X64FlagHelper
    {
        private readonly ISourceMsiParseStrategy _sourceMsiStrategy;

        public X64FlagHelper(ISourceMsiParseStrategy sourceMsiStrategy)
        {
            _sourceMsiStrategy = sourceMsiStrategy;
        }

        public bool GetMsiX64Flag()
        {
            if (DB.Component.Values.Any(item => item.PersistAction != RecordAction.Transform && item.Attributes.HasFlag(ComponentAttributes.X64)))
                return true;
            foreach (var package in _sourceMsiStrategy.SourceMsiPackages.Where(ZlpIOHelper.FileExists))
            {
                using (var facade = Facade.CreateFacade(package, true))
                {
                    if (facade != null && facade.GetSummaryInfo(out SummaryInfo info) == MSIERROR.ERROR_SUCCESS && info.Platform != null
                        && (info.Platform.StartsWith("x64", StringComparison.OrdinalIgnoreCase) || info.Platform.StartsWith("Intel64", StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
            }
            return false;
        }
    }
}
