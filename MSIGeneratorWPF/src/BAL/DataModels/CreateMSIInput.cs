namespace MSIGeneratorWPF.BAL.DataModels
{
    /// <summary>
    /// The argument MsiMaker.CreateMsi hands to its background worker.
    /// </summary>
    public class CreateMSIInput
    {
    }
}
