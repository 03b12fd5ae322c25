namespace MSIGeneratorWPF.Events
{
    /// <summary>
    /// Sent while icons are extracted from a file: true when extraction starts, false when it ends.
    /// </summary>
    public class ExtractIconsEventArgs
    {
        public ExtractIconsEventArgs(bool payload)
        {
            Payload = payload;
        }

        public bool Payload { get; private set; }
    }
}
