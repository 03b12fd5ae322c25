using System;
using System.Globalization;
using System.Resources;

namespace TranslationByMarkupExtension
{
    /// <summary>
    /// Holds the language the texts are given in and reads them from this assembly's Strings resources.
    /// </summary>
    public class TranslationManager
    {
        private static readonly ResourceManager Strings =
            new ResourceManager("Tordadex.Common.Localization.Strings", typeof(TranslationManager).Assembly);

        public static TranslationManager Instance { get; } = new TranslationManager();

        private CultureInfo currentLanguage = CultureInfo.CurrentUICulture;

        public event EventHandler LanguageChanged;

        public CultureInfo CurrentLanguage
        {
            get { return currentLanguage; }
            set
            {
                currentLanguage = value;
                LanguageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The text for the key in the current language; a key with no text comes back as itself.</summary>
        public string Translate(string key)
        {
            return string.IsNullOrEmpty(key) ? string.Empty : Strings.GetString(key, currentLanguage) ?? key;
        }
    }

    public static class ResxTranslationProvider
    {
        public static string TranslateFromResource(string key) => TranslationManager.Instance.Translate(key);
    }

    public static class TranslationExtensions
    {
        /// <summary>"Key".TranslateFromResource(): the key's text.</summary>
        public static string TranslateFromResource(this string key) => ResxTranslationProvider.TranslateFromResource(key);
    }

    /// <summary>The keys the editor's validation rules name.</summary>
    public static class Resources
    {
        public static string EmptyValueTextMessage => ResxTranslationProvider.TranslateFromResource(nameof(EmptyValueTextMessage));
        public static string ErrorNotValidValue => ResxTranslationProvider.TranslateFromResource(nameof(ErrorNotValidValue));
        public static string RegistryKeyExists => ResxTranslationProvider.TranslateFromResource(nameof(RegistryKeyExists));
        public static string SameValueAlreadyExistsMessage => ResxTranslationProvider.TranslateFromResource(nameof(SameValueAlreadyExistsMessage));
        public static string WrongSid => ResxTranslationProvider.TranslateFromResource(nameof(WrongSid));
    }
}
