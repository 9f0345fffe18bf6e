/*
 * Saves text content as a file in a subfolder under the configured data path, creating the
 * subfolder before writing.
 */
using EvreNia.Core.Web.ApplicationStartup.Models;
using Microsoft.Extensions.Options;

namespace EvreNia.Core.Abstractions;

public interface IFileSystemRepository
{
    Task SaveToFileAsync(string fileName, string content, string folder);
}

/// <summary>
/// Writes files under APP_DATA_PATH, or under the current folder when it is not set.
/// </summary>
public class FileSystemRepository : IFileSystemRepository
{
    private readonly EnvironmentVariableOptions _options;

    public FileSystemRepository(IOptions<EnvironmentVariableOptions> options)
    {
        _options = options.Value;
    }

    public async Task SaveToFileAsync(string fileName, string content, string folder)
    {
        // A null APP_DATA_PATH falls back to the process's current directory, so the location
        // depends on where the service was started. If folder is rooted, Path.Combine drops the
        // base entirely.
        var directory = Path.Combine(_options.APP_DATA_PATH ?? Directory.GetCurrentDirectory(), folder);
        Directory.CreateDirectory(directory);
        // An existing file of that name is overwritten.
        await File.WriteAllTextAsync(Path.Combine(directory, fileName), content);
    }
}
