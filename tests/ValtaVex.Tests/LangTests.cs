/*
 * Checks that Lang returns about_title and about_version from the embedded resx.
 */
using AIConfigTool.Resources;
using Xunit;

namespace ValtaVex.Tests
{
    public class LangTests
    {
        [Fact]
        public void LangReadsStringsFromTheEmbeddedResx()
        {
            Assert.Equal("关于", Lang.about_title);
            Assert.Equal("V3.3.12.14", Lang.about_version);
        }
    }
}
