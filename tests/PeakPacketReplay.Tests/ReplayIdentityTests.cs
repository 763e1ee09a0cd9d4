/*
 * Checks ReplayIdentity's room and feature codes. Room codes are trimmed and uppercased, named
 * with a region, and only 8-character codes may be joined; feature codes are 20 uppercase
 * hexadecimal characters.
 */
using System;
using PeakPacketReplay.Core;
using Xunit;

namespace PeakPacketReplay.Tests;

public class ReplayIdentityTests
{
    [Theory]
    [InlineData(" abcdefgh ", "ABCDEFGH", "us")]
    [InlineData("CZ234567", "CZ234567", "ussc")]
    [InlineData("p01xyz", "P01XYZ", "hk")]
    public void RoomCodeNormalizesAndNamesItsRegion(string input, string code, string region)
    {
        Assert.Equal(code, ReplayIdentity.NormalizeRoomCode(input));
        Assert.Equal(region, ReplayIdentity.RegionForRoom(input));
        // A 6-character code such as "P01XYZ" normalises but is refused for joining.
        if (code.Length == 8) Assert.Equal(code, ReplayIdentity.NormalizeJoinRoomCode(input));
        else Assert.Throws<ArgumentException>(() => ReplayIdentity.NormalizeJoinRoomCode(input));
    }

    [Theory]
    [InlineData("QBCDEFGH")]
    [InlineData("A2CDEFGH")]
    [InlineData("ABCDEFG1")]
    [InlineData("ABCDEFG")]
    [InlineData("AB-DEF")]
    [InlineData(null)]
    public void InvalidRoomCodeIsRefused(string input)
        => Assert.Throws<ArgumentException>(() => ReplayIdentity.NormalizeRoomCode(input));

    [Fact]
    public void FeatureCodesAreTwentyUppercaseHexCharacters()
    {
        Assert.True(ReplayIdentity.IsFeatureCode(ReplayIdentity.NewFeatureCode()));
        Assert.Equal("0123456789ABCDEFABCD", ReplayIdentity.NormalizeFeatureCode(" 0123456789abcdefabcd "));
        Assert.Throws<ArgumentException>(() => ReplayIdentity.NormalizeFeatureCode("0123456789ABCDEFABCG"));
        Assert.Throws<ArgumentException>(() => ReplayIdentity.NormalizeFeatureCode("0123456789ABCDEFABC"));
    }
}
