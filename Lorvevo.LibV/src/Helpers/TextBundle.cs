namespace Helpers
{
    /// <summary>
    /// Names and paths a file had before a save rewrote them, kept to restore them if it fails.
    /// </summary>
    internal sealed class TextBundle
    {
        public string FirstText;
        public string SecondText;
        public string ThirdText;
        public string FourthText;
    }
}
