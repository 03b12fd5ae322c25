namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The languages of the user interface (the settings list shows and stores these names).
    /// </summary>
    public enum Language
    {
        English,
        German
    }
}
