using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void UnknownVerbIsRefused()
        {
            Assert.Equal(2, Host.Program.Main(new[] { "no-such-verb" }));
        }
    }
}
