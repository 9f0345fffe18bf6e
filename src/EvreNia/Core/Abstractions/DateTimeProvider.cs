/*
 * Injectable UTC clock; token validity reads it instead of DateTime.UtcNow.
 */
namespace EvreNia.Core.Abstractions;

public interface IDateTimeProvider
{
    DateTime UtcNow { get; }
}

public class DateTimeProvider : IDateTimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
