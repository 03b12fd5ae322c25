namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// What happens to a captured resource a merge module also holds.
    /// </summary>
    public enum MsmResourceActionType
    {
        LeaveInMsm,
        RemoveFromPackage,
        LeaveInPackage
    }
}
