/*
 * Table-driven checks of four small Core services: text decoding by BOM, UTF-8 validity, culture
 * or a named encoding; a bounded stream read that reports truncation; the rules for which host
 * literals count as home-network devices and how addresses compare; and choosing a media kind from
 * a file extension or MIME type. Each test calls one member directly with in-memory data and no
 * network traffic.
 */
using System.Globalization;
using System.Net;
using OSViewer.Core.Domain;
using OSViewer.Core.Net;
using OSViewer.Core.Text;

namespace OSViewer.Core.Tests;

public class TextAndNetTests
{
    [Theory]
    [InlineData("EFBBBF48C3A9", "auto", "en-US", "Hé")]       // UTF-8 with a BOM
    [InlineData("ED959C", "auto", "ko-KR", "한")]              // valid UTF-8 wins over the culture
    [InlineData("C7D1B1B9BEEE", "auto", "ko-KR", "한국어")]     // else the culture's code page: CP949
    [InlineData("ED959CEAB5ADEC96", "auto", "ko-KR", "한국")]   // UTF-8 cut inside its last character
    [InlineData("93FA967B8CEA", "auto", "ja-JP", "日本語")]     // Shift_JIS
    [InlineData("C7D1B1B9BEEE", "CP949", "en-US", "한국어")]    // a named encoding, whatever the culture
    [InlineData("93FA967B8CEA", "Shift_JIS", "en-US", "日本語")]
    public void TextIsDecoded(string hex, string encoding, string culture, string expected)
    {
        // Two extra bytes follow the counted part and the length passed is two short, so any read
        // past the length would change the decoded text or the detected encoding.
        var bytes = Convert.FromHexString(hex + "FFFF"); // bytes past the length do not count
        // The culture is given as a factory, so the decoder reads it when Decode runs.
        Assert.Equal(expected, new CultureTextDecoding(() => new CultureInfo(culture)).Decode(bytes, bytes.Length - 2, encoding));
    }

    [Theory]
    [InlineData(5, false)] // ends before the limit
    [InlineData(8, false)] // ends exactly at it
    [InlineData(9, true)]  // goes on past it
    public async Task BoundedReadTellsWhetherMoreWasLeft(int size, bool truncated)
    {
        // The data is the bytes 1, 2, … up to size.
        var data = Enumerable.Range(1, size).Select(i => (byte)i).ToArray();
        var read = await BoundedRead.ReadAsync(new MemoryStream(data), 8, -1, default);
        // At most 8 bytes come back whatever the size.
        Assert.Equal(data[..Math.Min(size, 8)], read.ToArray());
        // Size 8 gives false and 9 gives true, so the reader must look past the limit to tell a
        // stream that ends there from one that goes on.
        Assert.Equal(truncated, read.Truncated);
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("[::1]", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.5", true)]
    [InlineData("172.32.0.5", false)]
    [InlineData("192.168.1.5", true)]
    [InlineData("169.254.1.5", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd12::1", true)]
    [InlineData("::ffff:192.168.1.5", true)]
    [InlineData("203.0.113.5", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("nas.local", false)]
    public void HomeNetworkAcceptsOnlyLanAddresses(string host, bool home)
        => Assert.Equal(home, HomeNetwork.IsLanDeviceLiteral(host));

    [Fact]
    public void AddressesCompareAcrossMappingAndBrackets()
    {
        var nas = IPAddress.Parse("192.168.1.5");
        // Comparison removes brackets and unmaps IPv4-mapped IPv6 on either side, while a name
        // never equals an address.
        Assert.True(HomeNetwork.IsAddress("[::ffff:192.168.1.5]", nas));
        Assert.True(HomeNetwork.IsAddress("192.168.1.5", nas.MapToIPv6()));
        Assert.False(HomeNetwork.IsAddress("192.168.1.6", nas));
        Assert.False(HomeNetwork.IsAddress("nas", nas));
        // HostOf gives the host without brackets and in lower case.
        Assert.Equal("fe80::1", HomeNetwork.HostOf(new Uri("http://[FE80::1]:8200/x")));
    }

    [Theory]
    [InlineData("a.MKV", null, MediaKind.Video)]
    [InlineData("Track 01", "audio/mpeg", MediaKind.Audio)]      // no extension: the MIME type
    [InlineData("a.srt", "text/plain", MediaKind.Subtitle)]      // the extension decides first
    [InlineData("a.xyz", null, MediaKind.Other)]
    public void MediaKindByExtensionThenMime(string name, string? mime, MediaKind kind)
        => Assert.Equal(kind, MediaKinds.Of(name, mime));
}
