using System;
using System.Windows.Markup;

namespace TranslationByMarkupExtension
{
    /// <summary>
    /// {tr:TranslateExtension Key} or {tr:TranslateExtension CommandId=Key}: the key's text in the current language.
    /// </summary>
    public class TranslateExtension : MarkupExtension
    {
        public TranslateExtension()
        {
        }

        public TranslateExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public string CommandId { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return ResxTranslationProvider.TranslateFromResource(Key ?? CommandId);
        }
    }

    /// <summary>
    /// {tr:TranslateExtensionResource Key}: a fixed resource string such as an automation id; a key with no text is the id itself.
    /// </summary>
    public class TranslateExtensionResource : MarkupExtension
    {
        public TranslateExtensionResource(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return ResxTranslationProvider.TranslateFromResource(Key);
        }
    }
}
