// Stand-in for the EvreNia.GitInfo library, which is not available here: reads the commit a build
// was made from out of a version.json file.
using System.Text.Json;

namespace EvreNia.GitInfo;

public class CommitInfo
{
    public string? Branch { get; set; }
    public string? CommitHash { get; set; }
    public DateTimeOffset? CommitDate { get; set; }

    /// <summary>
    /// Reads a version.json of the form {"branch": "...", "commitHash": "...", "commitDate": "..."}.
    /// </summary>
    public static CommitInfo GetCommitInfo(string path) =>
        JsonSerializer.Deserialize<CommitInfo>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public FrontendCommitInfo ToFrontendCommitInfo() => new()
    {
        Branch = Branch,
        ShortHash = CommitHash is { Length: > 7 } ? CommitHash[..7] : CommitHash,
        Date = CommitDate
    };
}

public class FrontendCommitInfo
{
    public string? Branch { get; set; }
    public string? ShortHash { get; set; }
    public DateTimeOffset? Date { get; set; }
}
