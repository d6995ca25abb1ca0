/*
 * Exception that carries only a message, with no inner exception.
 */
namespace Talvitix.Suite.Core;

public sealed class FeedException : Exception
{
    public FeedException(string message) : base(message)
    {
    }
}
