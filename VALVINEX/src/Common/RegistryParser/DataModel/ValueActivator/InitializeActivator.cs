/*
 * An IValueActivator with the same settable properties as the other activators, whose
 * ActivateRegistryValue always throws NotImplementedException.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.EnumDataType;
using VALVINEX.Common.RegistryFileParser.Abstraction.IValueActivator;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryValues;
using System;
using VALVINEX.Common.RegistryParser.DataModel.RegValueTypes;
using VALVINEX.Common.RegistryParser.DataModel.Helpers;

namespace VALVINEX.Common.RegistryParser.DataModel.ValueActivator
{
    public class InitializeActivator : IValueActivator
    {
        public RegistryDataType DataType { get; set; }
        public int RegVersion { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Any caller that reaches this activator fails here, whatever Type, Value or DataType
        /// hold, and no value object is created.
        /// </summary>
        public IRegistryValue ActivateRegistryValue()
        {
            throw new NotImplementedException("Can not use class initializer for registry Value");
        }
    }
}
