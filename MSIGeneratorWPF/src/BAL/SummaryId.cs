namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The summary information entries a profile can give (the profile's item ids).
    /// </summary>
    public enum SummaryId
    {
        msiiSummaryInfoTitle,
        msiiSummaryInfoSubject,
        msiiSummaryInfoAuthor,
        msiiSummaryInfoKeywords,
        msiiSummaryInfoComments
    }
}
