/*
 * A token row whose Id is the token, tied to a user until ExpirationDate.
 */
namespace EvreNia.Core.Entities;

public class FileDownloadToken
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = null!;
    public DateTime ExpirationDate { get; set; }
}
