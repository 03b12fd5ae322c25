using System;

namespace VALVINEX.Common.ThinAppBuilder.Exceptions
{
    /// <summary>
    /// A base exception class for all the user exceptions (for all languages) in the Thinapp exe section.
    /// </summary>
    public class CommonThinAppExeption : Exception
    {
        /// <summary>
        /// An error_xxx string id that is needed for a translation of the exception text into a target language.
        /// </summary>
        public string TranslationId { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonThinAppExeption"/> class.
        /// </summary>
        /// <param name="translationId">error_xxx string id that is needed for a translation of the exception text into a target language.</param>
        /// <param name="inner">The inner.</param>
        public CommonThinAppExeption(string translationId, Exception inner)
            : base(inner.Message, inner)
        {
            // The base call reads inner.Message, so a null inner throws NullReferenceException
            // before this constructor body runs.
            TranslationId = translationId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonThinAppExeption"/> class.
        /// </summary>
        /// <param name="translationId">error_xxx string id that is needed for a translation of the exception text into a target language.</param>
        public CommonThinAppExeption(string translationId)
        {
            // No message is passed, so Message is the default Exception text. Callers have to rely
            // on TranslationId.
            TranslationId = translationId;
        }

        /// <summary>
        /// Lets a catch site replace the id while keeping Message and InnerException unchanged.
        /// </summary>
        public void UpdateTranslationId(string newTranslationId)
        {
            TranslationId = newTranslationId;
        }
    }
}
