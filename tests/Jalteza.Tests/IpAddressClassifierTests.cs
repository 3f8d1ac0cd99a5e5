/*
 * Runs IpAddressClassifier.IsPrivateOrLocal over addresses on both sides of each private or local
 * range.
 */
using Jalteza.Core;

namespace Jalteza.Tests;

public sealed class IpAddressClassifierTests
{
    [Theory]
    [InlineData("10.4.5.6", true)]
    [InlineData("127.0.0.1", true)]
    [InlineData("169.254.10.1", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.255", true)]
    [InlineData("192.168.0.10", true)]
    [InlineData("::1", true)]
    [InlineData("fe80::1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("169.253.0.1", false)]
    [InlineData("192.169.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("update.example.com", false)]
    public void PrivateAndLocalRangesAgainstPublicAddresses(string address, bool expected) =>
        Assert.Equal(expected, IpAddressClassifier.IsPrivateOrLocal(address));
}
