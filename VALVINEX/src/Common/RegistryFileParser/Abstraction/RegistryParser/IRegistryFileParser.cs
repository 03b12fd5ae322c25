/*
 * Declares a parser contract that takes a registry file by name, parses it, collects error
 * messages and reports progress through a settable callback.
 */
using System;
using System.Collections.Generic;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.RegistryParser
{
    public interface IRegistryFileParser
    {
        void ParseRegistryFile();

        void SetAndCheckRegistryFile(string regFileName);

        System.Collections.Generic.List<string> ErrorList { get; }

        Action<string> UpdateProgressBarMessage { get; set; }
    }
}
