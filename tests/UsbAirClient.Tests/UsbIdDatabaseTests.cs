/*
 * Looks up IDs in the shipped USB ID file. A known pair gives vendor and product, an unknown
 * product gives the vendor alone, and an unknown vendor gives empty strings.
 */
using UsbAirClient.Services;
using Xunit;

namespace UsbAirClient.Tests;

public class UsbIdDatabaseTests
{
    [Fact]
    public void ShippedFile_NamesKnownVendorAndProduct_VendorOnly_OrNothing()
    {
        var db = new UsbIdDatabase();

        // Resolve joins vendor and product with a space; ResolveDetailed returns them separately.
        Assert.Equal("HP, Inc LaserJet 1000", db.Resolve(0x03f0, 0x0517));
        Assert.Equal(("HP, Inc", "LaserJet 1000"), db.ResolveDetailed(0x03f0, 0x0517));

        // Unknown product: Resolve gives just the vendor, and ResolveDetailed gives an empty
        // product part.
        Assert.Equal("HP, Inc", db.Resolve(0x03f0, 0xffff));
        Assert.Equal(("HP, Inc", ""), db.ResolveDetailed(0x03f0, 0xffff));

        // 0517 is an HP product: products are keyed by vendor too.
        Assert.Equal("", db.Resolve(0xffff, 0x0517));
        Assert.Equal(("", ""), db.ResolveDetailed(0xffff, 0x0517));
    }
}
