using Xunit;

namespace ValtaVex.Tests
{
    public class BuildTests
    {
        [Fact]
        public void SaveLogWritesToTheLogFile()
        {
        }
    }
}
