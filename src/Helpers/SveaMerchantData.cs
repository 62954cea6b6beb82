/*
 * Packs an order's identifiers into a pipe-separated string and reads it back. Serialize writes
 * order GUID, customer GUID, store id and mode in that order, and Parse reads the same positions,
 * requiring only a non-empty order GUID.
 */
using System;
using System.Globalization;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public class SveaMerchantData
{
    public Guid OrderGuid { get; set; }
    public Guid? CustomerGuid { get; set; }
    public int StoreId { get; set; }
    public string Mode { get; set; }
    public bool IsAfterPayment => string.Equals(Mode, SveaCheckoutDefaults.MerchantDataModeAfterPayment, System.StringComparison.OrdinalIgnoreCase);

    public static string Serialize(Guid orderGuid, Guid customerGuid, int storeId, string mode)
    {
        // Pipes are stripped from the mode so the value always splits back into exactly four
        // parts.
        return string.Join("|", orderGuid.ToString(), customerGuid.ToString(), storeId.ToString(CultureInfo.InvariantCulture), (mode ?? "").Replace("|", "").Trim());
    }

    public static SveaMerchantData Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        string[] parts = value.Trim().Split('|');
        if (!Guid.TryParse(parts[0].Trim(), out var orderGuid) || orderGuid == Guid.Empty)
        {
            return null;
        }
        SveaMerchantData result = new SveaMerchantData
        {
            OrderGuid = orderGuid
        };
        // Missing, invalid or empty fields after the order GUID keep their defaults: CustomerGuid
        // null, StoreId 0, Mode null.
        if (parts.Length > 1 && Guid.TryParse(parts[1].Trim(), out var customerGuid) && customerGuid != Guid.Empty)
        {
            result.CustomerGuid = customerGuid;
        }
        if (parts.Length > 2 && int.TryParse(parts[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var storeId))
        {
            result.StoreId = storeId;
        }
        if (parts.Length > 3 && !string.IsNullOrWhiteSpace(parts[3]))
        {
            result.Mode = parts[3].Trim();
        }
        return result;
    }
}
