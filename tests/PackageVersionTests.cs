/*
 * Checks PackageVersion with xUnit: malformed text is refused, parsed text prints back unchanged,
 * comparison works on numbers rather than text, missing trailing numbers count as zero, and a
 * version parsed from empty text is not newer than 1.0.0.0.
 */
using Xunit;

namespace MD11InstallManager.Tests
{
    public class PackageVersionTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("1.a")]
        [InlineData("1..2")]
        [InlineData("1.")]
        public void ParseRefusesTextThatIsNotAVersion(string text)
        {
            // Starting from a valid version shows that Parse still returns false even when an
            // earlier value was held.
            PackageVersion version = new PackageVersion("1.0");
            Assert.False(version.Parse(text));
        }

        [Fact]
        public void ParseKeepsTheDottedText()
        {
            PackageVersion version = new PackageVersion("");
            Assert.True(version.Parse("1.10.0"));
            Assert.Equal("1.10.0", version.ToString());
        }

        [Fact]
        public void IsNewerThanComparesNumberByNumber()
        {
            // 10 is greater than 9, so 1.10 is newer, although the text "1.10" sorts before "1.9".
            Assert.True(new PackageVersion("1.10").IsNewerThan(new PackageVersion("1.9")));
            Assert.False(new PackageVersion("1.9").IsNewerThan(new PackageVersion("1.10")));
        }

        [Fact]
        public void MissingNumbersCountAsZero()
        {
            Assert.False(new PackageVersion("1.0").IsNewerThan(new PackageVersion("1.0.0.0")));
            Assert.False(new PackageVersion("1.0.0.0").IsNewerThan(new PackageVersion("1.0")));
            Assert.True(new PackageVersion("1.0.0.1").IsNewerThan(new PackageVersion("1.0")));
        }

        [Fact]
        public void NoInstallerVersionIsNotNewerThanTheRunningOne()
        {
            Assert.False(new PackageVersion("").IsNewerThan(new PackageVersion("1.0.0.0")));
        }
    }
}
