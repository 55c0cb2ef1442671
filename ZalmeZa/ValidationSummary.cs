/// <summary>
/// File validation counts; valid only when ValidFiles equals TotalFiles, and ToString shows them as
/// ValidFiles/TotalFiles.
/// </summary>
public struct ValidationSummary
{
    public ScanMode Files;
    public int TotalFiles;
    public int ValidFiles;
    public int MissingFiles;
    public int OutdatedFiles;
    public int ErrorCount;

    public bool IsValid => ValidFiles == TotalFiles;

    public override string ToString()
    {
        return $"{ValidFiles}/{TotalFiles} valid files";
    }
}
