namespace EvreNia.Core.Helpers;

public static class BinDirectoryHelper
{
    /// <summary>
    /// The folder the program runs from.
    /// </summary>
    public static string GetBinDirectory() => AppContext.BaseDirectory;
}
