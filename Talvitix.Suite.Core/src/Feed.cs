/*
 * Holds the customer feed's data as settable properties, with Schema starting at 1 and Modules
 * empty.
 */
namespace Talvitix.Suite.Core;

/// <summary>Kunden-Feed (feed.json).</summary>
public sealed class Feed
{
    public int    Schema { get; set; } = 1;
    public long   Serial { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public List<FeedModule> Modules { get; set; } = new();
}
