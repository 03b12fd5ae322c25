/*
 * Placeholder activator whose ActivateRegistryValue always throws NotImplementedException;
 * StandartRegistryValueChecker starts with it and replaces it for each data type it handles.
 */
using VALVINEX.Common.RegistryFileParser.RegValueTypes;
using System;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes.RegistryValueTypeActivator.ValueActivator
{
    public class InitializeActivator : IValueActivator
    {
        public string Value { get; set; }

        public string Type { get; set; }

        public int RegVersion { get; set; }

        public RegistryDataType DataType { get; set; }

        public IRegistryValue ActivateRegistryValue()
        {
            throw new NotImplementedException("Can nor use class initializer for registry Value");
        }
    }
}
