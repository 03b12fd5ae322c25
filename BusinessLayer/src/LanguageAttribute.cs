using System;

namespace BusinessLayer
{

    /// <summary>
    /// Marks a language entry with the resource key whose text the UI language chooser displays.
    /// </summary>
    public class LanguageAttribute : Attribute
    {
        /// <summary>
        /// Indiates the key in language files of a certain language.
        /// This must reflect a method or a constant object where you can set the desription to be shown in the UI language chooser.
        /// </summary>
        public string LanguageResourceKey { get; set; }
    }
}
