/*
 * Stands in for the payment provider's Checkout API and Payment Admin API: the checkout snippet and
 * the pay page that plays the customer's part. "Pay" asks the shop's validation URI, makes the order
 * Final with an admin order, calls the shop's push URI and sends the browser to the confirmation URI;
 * "Cancel" makes the order Cancelled, calls the push URI and sends the browser there as well.
 * The placeholders {orderId} and {checkout.order.uri} in the shop's URIs become the order id.
 *
 *   GET  /checkout/pay/{id}                 the pay page (HTML)
 *   POST /checkout/pay/{id}   action=pay|cancel (form or query), optional form fields PaymentType,
 *                             Email, Phone, FirstName, LastName, StreetAddress, PostalCode, City
 *                             -> 302 to the confirmation URI (409 when the shop's validation refuses)
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace SveaProvider;

public static class PayPage
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(100) };

    // payment types the customer may pick (src/Services/Constants.cs SveaAdminPaymentType)
    private static readonly string[] _paymentTypes = ["Card", "Invoice", "DirectBank", "Swish"];

    private static readonly (string Field, string Preset, string Label)[] _fields =
    [
        ("Email", "EmailAddress", "E-mail"),
        ("Phone", "PhoneNumber", "Phone"),
        ("FirstName", "FirstName", "First name"),
        ("LastName", "LastName", "Last name"),
        ("StreetAddress", "StreetAddress", "Street address"),
        ("PostalCode", "PostalCode", "Postal code"),
        ("City", "City", "City")
    ];

    public static string Snippet(string selfUrl, long id)
    {
        var url = $"{selfUrl}/checkout/pay/{id}";

        return $"<div id=\"svea-checkout-container\" data-sco-order-id=\"{id}\">" +
            $"<iframe id=\"svea-checkout-iframe\" src=\"{url}\" title=\"Checkout\" style=\"width:100%;min-height:620px;border:0\"></iframe>" +
            $"<p><a href=\"{url}\" target=\"_top\">Open the payment page</a></p></div>";
    }

    public static void Map(WebApplication app, ProviderStore store, ILogger logger)
    {
        app.MapGet("/checkout/pay/{id:long}", (long id) => Html(Page(store.Get(id), null)));

        app.MapPost("/checkout/pay/{id:long}", async (long id, HttpContext ctx) =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
            string Field(string name) =>
                form[name].FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? ctx.Request.Query[name].FirstOrDefault();

            var order = store.Get(id);
            switch (Field("action")?.Trim().ToLowerInvariant())
            {
                case "pay":
                    var validationUri = ProviderStore.MerchantUri(order, "CheckoutValidationCallBackUri");
                    if (!string.IsNullOrWhiteSpace(validationUri))
                    {
                        var (valid, message) = await ValidateAsync(Fill(validationUri, id));
                        logger.LogInformation("Order {Id}: validation {Uri} answered valid={Valid} {Message}", id, validationUri, valid, message);
                        if (!valid)
                            return Html(Page(order, "The shop refused the purchase: " + message), StatusCodes.Status409Conflict);
                    }

                    string Value(string field, string preset) => Field(field) ?? Preset(order, preset);
                    var paymentType = Field("PaymentType") ?? _paymentTypes[0];
                    order = store.Pay(id, new PayerInput(paymentType,
                        Value("Email", "EmailAddress"), Value("Phone", "PhoneNumber"),
                        Value("FirstName", "FirstName"), Value("LastName", "LastName"),
                        Value("StreetAddress", "StreetAddress"), Value("PostalCode", "PostalCode"), Value("City", "City")));
                    logger.LogInformation("Order {Id} paid ({PaymentType}, {Amount})", id, paymentType, ProviderStore.CartTotal(order));
                    break;

                case "cancel":
                    order = store.CancelCheckout(id);
                    logger.LogInformation("Order {Id} cancelled by the customer", id);
                    break;

                default:
                    throw new ProviderException(400, "UnknownAction", "action must be pay or cancel", "action");
            }

            var pushUri = ProviderStore.MerchantUri(order, "PushUri");
            try
            {
                using var push = await _http.PostAsync(Fill(pushUri, id), new StringContent(""));
                logger.LogInformation("Order {Id}: push {Uri} answered HTTP {Status}", id, pushUri, (int)push.StatusCode);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Order {Id}: push {Uri} failed: {Message}", id, pushUri, ex.Message);
            }

            return Results.Redirect(Fill(ProviderStore.MerchantUri(order, "ConfirmationUri"), id));
        });
    }

    private static string Fill(string uri, long id) =>
        uri.Replace("{orderId}", id.ToString(CultureInfo.InvariantCulture))
            .Replace("{checkout.order.uri}", id.ToString(CultureInfo.InvariantCulture));

    private static string Preset(JObject order, string typeName) =>
        (order["PresetValues"] as JArray)?
            .FirstOrDefault(p => string.Equals(p.Value<string>("TypeName"), typeName, StringComparison.OrdinalIgnoreCase))?
            .Value<string>("Value");

    /// <summary>Calls the shop's validation URI (GET) and reads its answer ({"Valid": bool, "Message": ...}).</summary>
    private static async Task<(bool Valid, string Message)> ValidateAsync(string uri)
    {
        try
        {
            using var response = await _http.GetAsync(uri);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (false, $"HTTP {(int)response.StatusCode}");

            var answer = JObject.Parse(body);
            var valid = answer.GetValue("Valid", StringComparison.OrdinalIgnoreCase);

            return (valid?.Type == JTokenType.Boolean && valid.Value<bool>(),
                answer.GetValue("Message", StringComparison.OrdinalIgnoreCase)?.ToString());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static IResult Html(string html, int status = StatusCodes.Status200OK) =>
        Results.Content(html, "text/html", Encoding.UTF8, status);

    private static string Page(JObject order, string notice)
    {
        string E(object value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
        string Money(long minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + order.Value<string>("Currency");

        var id = order.Value<long>("OrderId");
        var status = ProviderStore.Status(order);
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Checkout ").Append(id).Append("</title>")
            .Append("<style>body{font-family:sans-serif;margin:1em}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:4px 8px}")
            .Append("label{display:block;margin:4px 0}.notice{color:#a00}</style></head><body>")
            .Append("<h2>Checkout order ").Append(id).Append(" (").Append(E(status)).Append(")</h2>")
            .Append("<p>Stand-in for the payment provider. Order number ").Append(E(order.Value<string>("ClientOrderNumber"))).Append("</p>");
        if (notice != null)
            sb.Append("<p class=\"notice\">").Append(E(notice)).Append("</p>");

        sb.Append("<table><tr><th>Article</th><th>Name</th><th>Quantity</th><th>Unit price</th><th>VAT %</th><th>Total</th></tr>");
        foreach (var row in (order["Cart"]?["Items"] as JArray) ?? new JArray())
        {
            var total = ProviderStore.RowTotal(row.Value<long?>("UnitPrice") ?? 0, row.Value<long?>("Quantity") ?? 0,
                row.Value<long?>("DiscountPercent") ?? 0, row.Value<long?>("DiscountAmount") ?? 0);
            sb.Append("<tr><td>").Append(E(row.Value<string>("ArticleNumber"))).Append("</td><td>").Append(E(row.Value<string>("Name")))
                .Append("</td><td>").Append(E((row.Value<long?>("Quantity") ?? 0) / 100m)).Append("</td><td>").Append(E(Money(row.Value<long?>("UnitPrice") ?? 0)))
                .Append("</td><td>").Append(E((row.Value<long?>("VatPercent") ?? 0) / 100m)).Append("</td><td>").Append(E(Money(total))).Append("</td></tr>");
        }
        sb.Append("<tr><th colspan=\"5\">Total</th><th>").Append(E(Money(ProviderStore.CartTotal(order)))).Append("</th></tr></table>");

        if (status == ProviderStore.Created)
        {
            sb.Append("<form method=\"post\" target=\"_top\" action=\"/checkout/pay/").Append(id).Append("\">");
            foreach (var (field, preset, label) in _fields)
                sb.Append("<label>").Append(label).Append(" <input name=\"").Append(field).Append("\" value=\"").Append(E(Preset(order, preset))).Append("\"></label>");
            sb.Append("<label>Payment type <select name=\"PaymentType\">");
            foreach (var type in _paymentTypes)
                sb.Append("<option>").Append(type).Append("</option>");
            sb.Append("</select></label>")
                .Append("<button type=\"submit\" name=\"action\" value=\"pay\">Pay</button> ")
                .Append("<button type=\"submit\" name=\"action\" value=\"cancel\">Cancel</button></form>");
        }

        return sb.Append("</body></html>").ToString();
    }
}
