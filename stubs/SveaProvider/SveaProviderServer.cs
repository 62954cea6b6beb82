/*
 * Stands in for the payment provider's Checkout API and Payment Admin API: builds the server,
 * checks the client's authentication headers and maps the API endpoints.
 *
 *   Checkout API (checkout-service/v3/orders):
 *     POST /checkout-service/v3/orders              create, answers the order with Gui.Snippet
 *     GET  /checkout-service/v3/orders/{id}         read
 *     PUT  /checkout-service/v3/orders/{id}         update Cart / MerchantData while Created
 *   Payment Admin API (adminhasta/v3/checkoutorders):
 *     GET   /adminhasta/v3/checkoutorders/{id}                          admin order (404 before payment)
 *     PATCH /adminhasta/v3/checkoutorders/{id}                          cancel ({"IsCancelled":true})
 *     POST  /adminhasta/v3/checkoutorders/{id}/deliveries[/DeliverOrder] deliver the whole order
 *     PATCH /adminhasta/v3/checkoutorders/{id}/deliveries/{did}         credit amount ({"CreditedAmount": total})
 *     POST  /adminhasta/v3/checkoutorders/{id}/deliveries/{did}/credits[/...]
 *                                     credit new row(s) or order rows (by body: NewCreditOrderRow,
 *                                     NewCreditOrderRows, OrderRowIds)
 *     PUT   /adminhasta/v3/checkoutorders/{id}/metadata                 order metadata ({"Metadata":[{Key,Value}]})
 *     GET   /adminhasta/v3/queue/{taskId}                               task (Status "Completed", ResourceUri)
 *   Customer pages (no authentication): GET/POST /checkout/pay/{id} (PayPage.cs).
 *
 * Settings: SveaProvider:MerchantId (default 124842), SveaProvider:Secret (default sharedSecret),
 * SveaProvider:PublicUrl (address of the pay page for the browser; default the listening address).
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SveaProvider;

/// <summary>
/// Builds an ASP.NET Core app whose in-memory defaults sit first among the configuration sources,
/// so arguments, environment and the caller's settings override them. An outer middleware turns a
/// ProviderException into error JSON. An inner one, for /checkout-service and /adminhasta paths
/// only, saves the body in ctx.Items["body"] and answers 401 unless the token is base64 of merchant
/// id:hash, the hash being lowercase hex SHA-512 of the body, the whitespace-stripped secret and
/// the Timestamp header. Body parses that saved text, so the endpoints rely on the inner
/// middleware. All endpoints share one ProviderStore, and admin actions answer 202 with a task
/// Location.
/// </summary>
public static class SveaProviderServer
{
    public const string DefaultUrl = "http://127.0.0.1:5081";

    public static readonly JsonSerializerSettings JsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// Builds the stand-in server listening on <paramref name="url"/>; the caller starts it
    /// (StartAsync / Run) and stops it (StopAsync). <paramref name="settings"/> override the
    /// configuration, e.g. SveaProvider:MerchantId and SveaProvider:Secret.
    /// </summary>
    public static WebApplication Build(string url, IDictionary<string, string> settings = null, string[] args = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args ?? [],
            ApplicationName = typeof(SveaProviderServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });

        // defaults first, so that args, environment and the caller's settings win
        builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource
        {
            InitialData = new Dictionary<string, string>
            {
                ["SveaProvider:MerchantId"] = "124842",
                ["SveaProvider:Secret"] = "sharedSecret",
                ["Logging:LogLevel:Default"] = "Information",
                ["Logging:LogLevel:Microsoft"] = "Warning",
                ["Logging:LogLevel:Microsoft.Hosting.Lifetime"] = "Information"
            }
        });
        if (settings != null)
            builder.Configuration.AddInMemoryCollection(settings);
        builder.WebHost.UseUrls(url ?? DefaultUrl);

        var app = builder.Build();
        var merchantId = app.Configuration["SveaProvider:MerchantId"]?.Trim();
        var secret = app.Configuration["SveaProvider:Secret"];
        var store = new ProviderStore();
        string SelfUrl() => (app.Configuration["SveaProvider:PublicUrl"] ?? app.Urls.First()).TrimEnd('/');

        // errors as the error JSON that the client reads
        app.Use(async (ctx, next) =>
        {
            try
            {
                await next();
            }
            catch (ProviderException ex)
            {
                await WriteError(ctx, ex.Status, ex.Code, ex.Status == 404 ? "Not found" : "The request was refused", ex.Message, ex.Field);
            }
        });

        // authentication of the API calls, as the client's SveaAuthHelper builds it
        app.Use(async (ctx, next) =>
        {
            if (!ctx.Request.Path.StartsWithSegments("/checkout-service") && !ctx.Request.Path.StartsWithSegments("/adminhasta"))
            {
                await next();
                return;
            }

            var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
            ctx.Items["body"] = body;

            var problem = CheckAuthentication(ctx.Request.Headers.Authorization, ctx.Request.Headers["Timestamp"], body, merchantId, secret);
            if (problem != null)
            {
                app.Logger.LogWarning("{Method} {Path}: 401 {Problem}", ctx.Request.Method, ctx.Request.Path, problem);
                await WriteError(ctx, 401, "Unauthorized", "Authentication failed", problem, "Authorization");
                return;
            }

            await next();
        });

        #region Checkout API

        app.MapPost(ProviderStore.CheckoutOrdersPath, (HttpContext ctx) =>
        {
            var order = store.Create(Body(ctx), id => PayPage.Snippet(SelfUrl(), id));
            app.Logger.LogInformation("Checkout order {Id} created ({ClientOrderNumber})", order.Value<long>("OrderId"), order.Value<string>("ClientOrderNumber"));
            ctx.Response.Headers.Location = $"{ProviderStore.CheckoutOrdersPath}/{order["OrderId"]}";

            return Json(order, StatusCodes.Status201Created);
        });

        app.MapGet(ProviderStore.CheckoutOrdersPath + "/{id:long}", (long id) => Json(store.Get(id)));

        app.MapPut(ProviderStore.CheckoutOrdersPath + "/{id:long}", (long id, HttpContext ctx) =>
        {
            var order = store.Update(id, Body(ctx));
            app.Logger.LogInformation("Checkout order {Id} updated", id);

            return Json(order);
        });

        #endregion

        #region Payment Admin API

        app.MapGet(ProviderStore.AdminOrdersPath + "/{id:long}", (long id) => Json(store.GetAdmin(id)));

        app.MapPatch(ProviderStore.AdminOrdersPath + "/{id:long}", (long id, HttpContext ctx) =>
        {
            store.Cancel(id, Body(ctx));
            app.Logger.LogInformation("Admin order {Id} cancelled", id);

            return Results.NoContent();
        });

        IResult Deliver(long id, HttpContext ctx)
        {
            var (task, deliveryId) = store.Deliver(id, Body(ctx));
            app.Logger.LogInformation("Admin order {Id} delivered (delivery {DeliveryId})", id, deliveryId);

            return Accepted(ctx, task, new JObject { ["DeliveryId"] = deliveryId });
        }

        app.MapPost(ProviderStore.AdminOrdersPath + "/{id:long}/deliveries", Deliver);
        app.MapPost(ProviderStore.AdminOrdersPath + "/{id:long}/deliveries/{action:alpha}", Deliver);

        app.MapPatch(ProviderStore.AdminOrdersPath + "/{id:long}/deliveries/{deliveryId:long}", (long id, long deliveryId, HttpContext ctx) =>
        {
            var task = store.CreditAmount(id, deliveryId, Body(ctx));
            app.Logger.LogInformation("Admin order {Id} delivery {DeliveryId}: amount credited", id, deliveryId);

            return Accepted(ctx, task, new JObject());
        });

        app.MapPost(ProviderStore.AdminOrdersPath + "/{id:long}/deliveries/{deliveryId:long}/{**credits}", (long id, long deliveryId, HttpContext ctx) =>
        {
            var task = store.CreditRows(id, deliveryId, Body(ctx));
            app.Logger.LogInformation("Admin order {Id} delivery {DeliveryId}: rows credited", id, deliveryId);

            return Accepted(ctx, task, new JObject());
        });

        app.MapPut(ProviderStore.AdminOrdersPath + "/{id:long}/metadata", (long id, HttpContext ctx) =>
        {
            store.SetMetadata(id, Body(ctx));

            return Results.NoContent();
        });

        app.MapGet(ProviderStore.TasksPath + "/{taskId:long}", (long taskId) => Json(JObject.FromObject(store.GetTask(taskId))));

        #endregion

        PayPage.Map(app, store, app.Logger);

        return app;
    }

    /// <summary>Null when the headers carry a valid token, else what is wrong.</summary>
    private static string CheckAuthentication(string authorization, string timestamp, string body, string merchantId, string secret)
    {
        const string scheme = "Snap-Authentication: ";

        if (string.IsNullOrWhiteSpace(timestamp))
            return "The Timestamp header is missing";
        if (authorization == null || !authorization.StartsWith(scheme, StringComparison.Ordinal))
            return "The Authorization header is missing or not in the expected form";

        string raw;
        try
        {
            raw = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(scheme.Length).Trim()));
        }
        catch (FormatException)
        {
            return "The token is not valid base64";
        }

        var separator = raw.IndexOf(':');
        if (separator < 0)
            return "The token is not in the form merchant id:hash";
        if (raw.Substring(0, separator) != merchantId)
            return "The merchant id is not known";

        var normalizedSecret = new string((secret ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        var expected = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(body + normalizedSecret + timestamp))).ToLowerInvariant();

        return raw.Substring(separator + 1) == expected
            ? null
            : "The token does not match the request body, the secret and the timestamp";
    }

    private static JObject Body(HttpContext ctx)
    {
        try
        {
            return JObject.Parse(ctx.Items["body"] as string ?? "");
        }
        catch (JsonReaderException ex)
        {
            throw new ProviderException(400, "InvalidJson", "The request body is not a JSON object: " + ex.Message);
        }
    }

    private static IResult Json(JToken value, int status = StatusCodes.Status200OK) =>
        Results.Content(value.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

    private static IResult Accepted(HttpContext ctx, ProviderTask task, JObject body)
    {
        ctx.Response.Headers.Location = $"{ProviderStore.TasksPath}/{task.Id}";

        return Json(body, StatusCodes.Status202Accepted);
    }

    private static Task WriteError(HttpContext ctx, int status, string code, string message, string detail, string field = null)
    {
        var error = new JObject
        {
            ["Code"] = code,
            ["Message"] = message,
            ["Errors"] = new JArray(new JObject { ["Code"] = code, ["ErrorMessage"] = detail ?? message })
        };
        if (field != null)
            error["Errors"][0]["Field"] = field;
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";

        return ctx.Response.WriteAsync(error.ToString(Formatting.None));
    }
}
