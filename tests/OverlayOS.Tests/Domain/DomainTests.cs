/*
 * Checks SemanticVersion parsing and ordering, and ToolPackage's rule that its version may only go
 * up.
 */
using OverlayOS.Domain.Entities;
using OverlayOS.Domain.ValueObjects;

namespace OverlayOS.Tests.Domain;

public class DomainTests
{
    [Theory]
    [InlineData("1.2.3", true)]
    [InlineData("1.2", false)]
    [InlineData("1.2.x", false)]
    [InlineData("-1.2.3", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void SemanticVersion_parses_only_major_minor_patch(string? text, bool valid)
    {
        Assert.Equal(valid, SemanticVersion.TryParse(text, out var version));
        // A good parse must round-trip to the same text ("1.2.3" gives "1.2.3"), and a failed one
        // must leave the out value null.
        Assert.Equal(valid ? text : null, version?.ToString());
    }

    [Fact]
    public void SemanticVersion_orders_parts_numerically()
    {
        // 1.10.0 beats 1.9.0 only when parts compare as numbers, since as text "10" sorts before
        // "9".
        Assert.True(new SemanticVersion(1, 10, 0) > new SemanticVersion(1, 9, 0));
        Assert.True(new SemanticVersion(2, 0, 0) > new SemanticVersion(1, 99, 99));
        Assert.True(new SemanticVersion(1, 0, 1) >= new SemanticVersion(1, 0, 1));
        Assert.Equal(new SemanticVersion(1, 0, 1), new SemanticVersion(1, 0, 1));
    }

    [Fact]
    public void ToolPackage_UpdateVersion_refuses_equal_or_lower_and_takes_higher()
    {
        var package = new ToolPackage(Guid.NewGuid(), "com.test.clock", "clock", "Clock", "", new SemanticVersion(1, 2, 0),
            new ToolPackageOptions { Source = ToolSource.Community });

        // Equal and lower versions both throw ArgumentException. 1.10.0 is then accepted, because
        // a minor part of 10 is above 2.
        Assert.Throws<ArgumentException>(() => package.UpdateVersion(new SemanticVersion(1, 2, 0)));
        Assert.Throws<ArgumentException>(() => package.UpdateVersion(new SemanticVersion(1, 1, 9)));

        package.UpdateVersion(new SemanticVersion(1, 10, 0));
        Assert.Equal("1.10.0", package.Version.ToString());
    }
}
