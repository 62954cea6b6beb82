/*
 * Holds checkout data and the Svea orders created for a nop order in forms that can be stored as
 * text and compared later. SveaCartSnapshot captures cart amounts and reduces them to a SHA-256
 * fingerprint, so two snapshots of an unchanged checkout give the same hex string.
 * SveaPaymentAttempt packs one Svea order into a pipe-separated line and reads it back.
 * SveaPendingAttempt adds the fingerprint, total and country that the attempt was created for.
 * SveaPendingCheckout stores the current and earlier pending attempts for one order GUID as
 * compact JSON, and its parser drops entries without a positive Svea order id.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.SveaCheckout.Domain;

/// <summary>One cart line of a checkout snapshot.</summary>
public class SveaSnapshotItem
{
    /// <summary>
    /// Sort key for the fingerprint, and in SveaRowBuilder the row's temporary reference and the
    /// suffix of its merchant data.
    /// </summary>
    public int Reference { get; set; }
    public int ProductId { get; set; }
    public string? Sku { get; set; }
    public string? Name { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Sent as the row unit price; PriceInclTax and PriceExclTax, not this value, feed the VAT
    /// percentage, the subtotal check and the fingerprint.
    /// </summary>
    public decimal UnitPriceInclTax { get; set; }
    public decimal PriceInclTax { get; set; }
    public decimal PriceExclTax { get; set; }
    public string? AttributesXml { get; set; }
}

/// <summary>Cart data needed to build order rows and fingerprint checkout changes.</summary>
public class SveaCartSnapshot
{
    /// <summary>True for cart checkout; false for single-product checkout.</summary>
    public bool IsCart { get; set; }
    /// <summary>Label used in error messages.</summary>
    public string? Label { get; set; }
    public decimal SubTotalInclTax { get; set; }
    public decimal SubTotalExclTax { get; set; }
    public decimal SubTotalDiscountInclTax { get; set; }
    public decimal SubTotalDiscountExclTax { get; set; }
    public decimal ShippingInclTax { get; set; }
    public decimal ShippingExclTax { get; set; }
    public string? ShippingMethod { get; set; }
    public bool PickupInStore { get; set; }
    public decimal PaymentFeeInclTax { get; set; }
    public decimal PaymentFeeExclTax { get; set; }
    public decimal OrderDiscount { get; set; }
    public List<SveaSnapshotItem> Items { get; set; } = new List<SveaSnapshotItem>();
    /// <summary>Applied gift card amounts.</summary>
    public List<decimal> GiftCards { get; set; } = new List<decimal>();
    public decimal RewardPointsAmount { get; set; }
    public decimal OrderTotal { get; set; }
    public string? CustomerCurrencyCode { get; set; }
    public decimal CustomerCurrencyRate { get; set; }
    public int LanguageId { get; set; }
    public string? CheckoutAttributesXml { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }

    /// <summary>VAT rates in minor units (percent × 100) used to pick row VAT percentages.</summary>
    public IList<long> TaxRatesMinor { get; set; } = new List<long>();

    /// <summary>
    /// Formats with the invariant culture and at most eight decimals, dropping trailing zeros, so
    /// 10.50m and 10.5m both give "10.5" and the fingerprint does not depend on decimal scale.
    /// </summary>
    private static string F(decimal value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes; a null value is hashed the same as an empty
    /// string.
    /// </summary>
    private static string Sha(string? value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value ?? ""))).ToLowerInvariant();

    /// <summary>Deterministic SHA256 hex fingerprint over the checkout fields.</summary>
    public string ComputeFingerprint()
    {
        // Each item contributes Reference:ProductId:Quantity:incl:excl followed by the first 16
        // hex characters of its attributes hash and a '|'.
        var sb = new System.Text.StringBuilder();
        // Items are ordered by Reference then ProductId, so the cart's list order does not change
        // the result; a null list and null items are skipped.
        foreach (var item in (Items ?? new List<SveaSnapshotItem>()).Where(i => i != null).OrderBy(i => i.Reference).ThenBy(i => i.ProductId))
        {
            // Sku and Name are not part of the fingerprint.
            sb.Append(item.Reference.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
              .Append(item.ProductId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
              .Append(item.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
              .Append(F(item.PriceInclTax)).Append(':').Append(F(item.PriceExclTax)).Append(':')
              .Append(Sha(item.AttributesXml).Substring(0, 16)).Append('|');
        }

        // Fields not appended here do not change the fingerprint: the excl-tax subtotal, the
        // excl-tax shipping and fee amounts, the currency, the language and the tax rates. Gift
        // cards count only as their sum, so reordering them gives the same value.
        sb.Append("ST:").Append(F(SubTotalInclTax)).Append(";DT:").Append(F(SubTotalDiscountInclTax))
          .Append(";SH:").Append(F(ShippingInclTax)).Append(";SM:").Append(ShippingMethod ?? "")
          .Append(";PS:").Append(PickupInStore ? "1" : "0")
          .Append(";PM:").Append(F(PaymentFeeInclTax)).Append(";OD:").Append(F(OrderDiscount))
          .Append(";GC:").Append(F(GiftCards?.Sum() ?? 0))
          .Append(";RP:").Append(F(RewardPointsAmount))
          .Append(";TT:").Append(F(OrderTotal))
          .Append(";CA:").Append(Sha(CheckoutAttributesXml).Substring(0, 16))
          .Append(";BA:").Append(BillingAddressId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "")
          .Append(";SA:").Append(ShippingAddressId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
        // The joined string is hashed again, which gives a 64-character lowercase hex value.
        return Sha(sb.ToString());
    }
}

/// <summary>One Svea order created for a nop order.</summary>
public class SveaPaymentAttempt
{
    public long SveaOrderId { get; set; }
    public string? ClientOrderNumber { get; set; }
    /// <summary>Order total amount in minor units.</summary>
    public long AmountMinor { get; set; }
    public decimal Rate { get; set; }
    public string? Currency { get; set; }

    /// <summary>
    /// Produces id|clientOrderNumber|amountMinor|rate|currency, so id 42, number "A1", amount
    /// 12345, rate 1 and currency "SEK" give "42|A1|12345|1|SEK". An attempt without a positive
    /// SveaOrderId gives an empty string, which Parse reads back as null.
    /// </summary>
    public static string Serialize(SveaPaymentAttempt? attempt)
    {
        if (attempt == null || attempt.SveaOrderId <= 0)
            return string.Empty;
        const char sep = '|';
        // Text fields pass through Clean so that a '|' inside them cannot shift the positions
        // Parse relies on; a rate that is not positive is written as an empty field.
        var parts = new[]
        {
            attempt.SveaOrderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Clean(attempt.ClientOrderNumber),
            attempt.AmountMinor.ToString(System.Globalization.CultureInfo.InvariantCulture),
            attempt.Rate > 0 ? attempt.Rate.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
            Clean(attempt.Currency)
        };
        return string.Join(sep, parts);
    }

    /// <summary>
    /// Fields are read by position, and each optional field is kept only if it is present and
    /// valid, so a short or partly malformed string still yields an attempt with default values.
    /// </summary>
    public static SveaPaymentAttempt? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var parts = value.Split('|');
        // The id must be plain digits after trimming, because NumberStyles.None rejects signs and
        // separators, and it must be positive; otherwise the whole value is rejected.
        if (!long.TryParse(parts[0].Trim(),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var sveaOrderId) || sveaOrderId <= 0)
            return null;
        var attempt = new SveaPaymentAttempt { SveaOrderId = sveaOrderId };
        if (parts.Length > 1)
            attempt.ClientOrderNumber = parts[1].Trim();
        if (parts.Length > 2 && long.TryParse(parts[2].Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var amountMinor))
            attempt.AmountMinor = amountMinor;
        // A rate that fails to parse or is not above zero leaves Rate at 0, the same state that
        // Serialize writes as an empty field.
        if (parts.Length > 3 && decimal.TryParse(parts[3].Trim(),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var rate) && rate > 0)
            attempt.Rate = rate;
        // Currency is converted to upper case, so a round trip can change its casing.
        if (parts.Length > 4)
            attempt.Currency = parts[4].Trim().ToUpperInvariant();
        return attempt;
    }

    /// <summary>
    /// Removes both '|' and ';' and then trims the result.
    /// </summary>
    private static string Clean(string? value)
        => (value ?? "").Replace("|", "").Replace(";", "").Trim();

    public override string ToString() => Serialize(this);
}

/// <summary>Svea order created before order confirmation.</summary>
public class SveaPendingAttempt : SveaPaymentAttempt
{
    /// <summary>Checkout fingerprint this order was created for.</summary>
    public string? Fingerprint { get; set; }
    /// <summary>Order total of the checkout this order was created for.</summary>
    public decimal OrderTotal { get; set; }
    /// <summary>Country code for this attempt.</summary>
    public string? CountryCode { get; set; }
}

/// <summary>Unconfirmed Svea orders for one nop order, stored as JSON.</summary>
public class SveaPendingCheckout
{
    /// <summary>
    /// Null values are omitted, so a missing Current is simply absent from the JSON.
    /// </summary>
    private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
    {
        Formatting = Formatting.None,
        NullValueHandling = NullValueHandling.Ignore,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    public Guid OrderGuid { get; set; }
    public SveaPendingAttempt? Current { get; set; }
    public List<SveaPendingAttempt> Previous { get; set; } = new List<SveaPendingAttempt>();
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public int FailedPlaceOrderAttempts { get; set; }

    public static string? Serialize(SveaPendingCheckout? pending)
        => pending == null ? null : JsonConvert.SerializeObject(pending, _serializerSettings);

    /// <summary>
    /// Returns null for blank input, for JSON that fails to deserialize and for a record without an
    /// order GUID, instead of throwing.
    /// </summary>
    public static SveaPendingCheckout? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        try
        {
            var pending = JsonConvert.DeserializeObject<SveaPendingCheckout>(value, _serializerSettings);
            if (pending == null || pending.OrderGuid == Guid.Empty)
                return null;
            // Previous is never null after parsing, even when the JSON held null or omitted it.
            pending.Previous ??= new List<SveaPendingAttempt>();
            // Attempts without a positive Svea order id are dropped, matching what
            // SveaPaymentAttempt.Serialize treats as no attempt.
            pending.Previous.RemoveAll(a => a == null || a.SveaOrderId <= 0);
            if (pending.Current != null && pending.Current.SveaOrderId <= 0)
                pending.Current = null;
            return pending;
        }
        catch
        {
            // Ignore unrecognized or corrupt JSON.
            return null;
        }
    }
}
