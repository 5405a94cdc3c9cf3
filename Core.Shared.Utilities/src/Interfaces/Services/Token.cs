/*
 * Immutable token string with its lifetime in seconds. Empty is one shared instance with an empty
 * value and zero lifetime.
 */
namespace Core.Shared.Utilities.Interfaces.Services
{
    public class Token
    {
        public string Value { get; }
        public int ExpireInSeconds { get; }

        public static Token Empty { get; } = new Token(string.Empty, 0);

        public Token(string value, int expireInSeconds)
        {
            Value = value;
            ExpireInSeconds = expireInSeconds;
        }
    }
}
