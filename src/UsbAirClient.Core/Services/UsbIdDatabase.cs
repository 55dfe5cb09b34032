/*
 * Loads the usb.ids text file beside the program into vendor and product lookups once, in the
 * constructor, and answers name queries from those tables. A missing file leaves both tables
 * empty, so Resolve then returns an empty string for every device.
 */
using System.Globalization;
using UsbAirClient.Helpers;

namespace UsbAirClient.Services;

/// <summary>
/// Names USB devices from their vendor and product ids, read from the usb.ids file beside the program.
/// </summary>
public class UsbIdDatabase
{
    private readonly Dictionary<ushort, string> _vendors = new();
    private readonly Dictionary<(ushort Vid, ushort Pid), string> _products = new();

    public UsbIdDatabase()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "usb.ids");
        if (!File.Exists(path))
        {
            AppLog.Warn("[UsbIds] usb.ids not found at " + path + " — device names stay generic");
            return;
        }

        ushort? vendor = null;
        foreach (var line in File.ReadLines(path))
        {
            // Skips comments, short lines and doubly indented lines; in this format the doubly
            // indented lines sit below product entries.
            if (line.Length < 6 || line.StartsWith('#') || line.StartsWith("\t\t")) continue;
            bool isProduct = line[0] == '\t';
            var text = line.TrimStart('\t');
            // A line such as 12ab  Some Vendor gives id 0x12AB and name Some Vendor. A top-level
            // line that does not start with four hex digits ends the current vendor, so the
            // indented lines after it are not filed under the previous vendor.
            if (!ushort.TryParse(text.AsSpan(0, 4), NumberStyles.AllowHexSpecifier, null, out var id))
            {
                if (!isProduct) vendor = null;
                continue;
            }
            var name = text[4..].Trim();
            if (!isProduct)
            {
                vendor = id;
                _vendors[id] = name;
            }
            else if (vendor != null)
            {
                // Product lines are keyed by the most recent vendor, and a repeated id keeps the
                // last name read.
                _products[(vendor.Value, id)] = name;
            }
        }
    }

    public (string VendorName, string ProductName) ResolveDetailed(ushort vid, ushort pid) =>
        (_vendors.GetValueOrDefault(vid, ""), _products.GetValueOrDefault((vid, pid), ""));

    public string Resolve(ushort vid, ushort pid)
    {
        var (vendor, product) = ResolveDetailed(vid, pid);
        // Without a vendor name there is no name at all, even when a product entry exists.
        // Otherwise the product name is appended after a space.
        if (vendor.Length == 0) return "";
        return product.Length == 0 ? vendor : $"{vendor} {product}";
    }
}
