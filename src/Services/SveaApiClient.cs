/*
 * Wraps calls to the Svea Checkout API (creating, reading and updating checkout orders) and the
 * Svea Checkout Admin API (delivering, cancelling, crediting, metadata and task polling). Every
 * public method builds a path, picks the stage or production base URL from the per-call settings
 * and goes through SendAsync. SendAsync checks credentials, signs the JSON body with a timestamped
 * token, sends the request under a timeout and maps HTTP errors to SveaException through
 * BuildSveaException. Admin calls that may finish later are turned into SveaTask values by ToTask,
 * and WaitForTaskAsync then polls them through GetTaskAsync. The only state kept between calls is
 * what the constructor reads: the debug flag and the injected loggers.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MelveVo.Plugin.Payments.SveaCheckout.Domain.Api;
using MelveVo.Plugin.Payments.SveaCheckout.Helpers;

using Nop.Core.Http;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.SveaCheckout.Services;

/// <summary>
/// HTTPS client for the Svea Checkout API (order lifecycle) and Svea Checkout Admin API
/// (post-payment management). Handles authentication, timestamping, error mapping and
/// async task resolution.
/// </summary>
public class SveaApiClient : ISveaApiClient
{
    #region Fields

    /// <summary>
    /// Shared settings used to serialize request bodies; null properties are left out of the JSON,
    /// and dates are written as ISO strings in UTC.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    /// <summary>
    /// Matches "authorization" followed by ":" or "=", optional spaces and an optional double
    /// quote, then the value up to the next semicolon, quote, whitespace or comma. Only the value
    /// is replaced: 'Authorization: "abc123"' becomes 'Authorization: "***"'.
    /// </summary>
    private static readonly Regex _authHeaderRegex =
        new(@"(authorization\s*[:=]\s*\x22?)[^;\x22\s,]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Copied once from the injected settings at construction, so changing the setting later does
    /// not affect an instance that already exists; all other settings come in with each call.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public SveaApiClient(IHttpClientFactory httpClientFactory,
        ILogger logger,
        SveaCheckoutSettings sveaCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        // Only the debug flag is read here; credentials and sandbox choice are taken from the
        // settings argument of each public method.
        _showDebugInfo = sveaCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utility

    /// <summary>Writes a debug entry through the plugin logger when show-debug is on.</summary>
    private async Task SveaDebugLogAsync(string message)
    {
        // The null check lets debug logging be skipped when no plugin logger was injected, instead
        // of throwing.
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>Masks the Authorization header value in a string (for log output).</summary>
    private static string MaskAuthorization(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Keeps the captured prefix ($1) and replaces only the header value with three asterisks.
        return _authHeaderRegex.Replace(value, "$1***");
    }

    /// <summary>Resolves the Checkout API base URL from the environment settings.</summary>
    private static string ResolveCheckoutBaseUrl(SveaCheckoutSettings settings)
    {
        // A null settings object selects production; only an explicit UseSandbox picks the stage
        // host.
        var url = settings != null && settings.UseSandbox
            ? SveaCheckoutDefaults.CheckoutApiStageUrl
            : SveaCheckoutDefaults.CheckoutApiProductionUrl;

        // The trailing slash is removed so SendAsync can join base and path with exactly one
        // slash.
        return url.TrimEnd('/');
    }

    /// <summary>Resolves the Admin API base URL from the environment settings.</summary>
    private static string ResolveAdminBaseUrl(SveaCheckoutSettings settings)
    {
        var url = settings != null && settings.UseSandbox
            ? SveaCheckoutDefaults.AdminApiStageUrl
            : SveaCheckoutDefaults.AdminApiProductionUrl;

        return url.TrimEnd('/');
    }

    /// <summary>Validates that the merchant credentials are configured.</summary>
    private static void EnsureCredentials(SveaCheckoutSettings settings)
    {
        if (settings == null || string.IsNullOrWhiteSpace(settings.MerchantId) ||
            string.IsNullOrWhiteSpace(settings.CheckoutSecret))
        {
            // Thrown as a 401 before any network call, so a missing Merchant ID or secret looks
            // like a credential failure to callers.
            throw new SveaException(401, null,
                "Svea Checkout: Merchant ID or Client Secret is not configured.", null);
        }
    }

    /// <summary>Formats the order id as the invariant string for the Svea API URL path.</summary>
    private static string FormatOrderId(long sveaOrderId)
    {
        // Zero and negative ids are rejected as 400 before a request is built; delivery ids in the
        // credit paths go through this check too.
        if (sveaOrderId <= 0)
            throw new SveaException(400, null, $"Svea Checkout: invalid order id ({sveaOrderId}).", null);

        return sveaOrderId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Trims and truncates a free-text value to the max length accepted by the Svea API.</summary>
    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        // Trimming happens before the length check, so "  ab  " with max 1 gives "a", not a space.
        value = value.Trim();

        return value.Length <= max ? value : value.Substring(0, max);
    }

    /// <summary>True for 2xx HTTP statuses.</summary>
    private static bool IsSuccess(int statusCode)
    {
        return statusCode >= 200 && statusCode < 300;
    }

    /// <summary>Gets the first non-empty value for a response header, or null.</summary>
    private static string ReadHeader(HttpResponseMessage response, string name)
    {
        // Returns null both when the header is missing and when all of its values are blank.
        return response.Headers.TryGetValues(name, out var values)
            ? values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
            : null;
    }

    /// <summary>Deserializes a JSON body leniently: unknown properties are ignored, type mismatches yield null.</summary>
    private T DeserializeLenient<T>(string json, List<string> skipped)
    {
        // Built per call because the Error handler writes into this call's skipped list.
        var settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Error = (sender, args) =>
            {
                // Errors with no current object or no path, such as a body whose root cannot be
                // read at all, are not handled and reach the catch in SendAsync.
                if (args.CurrentObject == null || string.IsNullOrEmpty(args.ErrorContext.Path))
                    return;

                skipped.Add($"{args.ErrorContext.Path}: {args.ErrorContext.Error?.Message}");
                // Marking the error handled makes the serializer skip that member and go on, so
                // one bad field does not lose the rest of the DTO.
                args.ErrorContext.Handled = true;
            }
        };

        return JsonConvert.DeserializeObject<T>(json, settings);
    }

    /// <summary>
    /// Sends one request to the Svea API, logs request and response when show-debug is on,
    /// and deserializes the JSON body. Transport errors are logged and wrapped.
    /// </summary>
    private async Task<SveaCallResult<T>> SendAsync<T>(HttpMethod method,
        string baseUrl,
        string relativePath,
        object body,
        SveaCheckoutSettings settings,
        bool isCheckoutApi,
        bool logBody = true,
        bool throwOnError = true)
    {
        // Runs before anything else, so a missing credential fails even when no request is sent.
        EnsureCredentials(settings);

        var url = baseUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        var requestUri = new Uri(url);

        // GET and other methods carry no body; for them the token is computed over an empty
        // string.
        var hasBody = method == HttpMethod.Post || method == HttpMethod.Put || method == HttpMethod.Patch;
        var bodyJson = hasBody && body != null
            ? JsonConvert.SerializeObject(body, _jsonSettings)
            : string.Empty;

        // The same timestamp string goes into the token and into the Timestamp header, so both
        // must come from this one value.
        var date = SveaAuthHelper.Timestamp(DateTime.UtcNow);
        // The token is built from the exact JSON string that is later sent as content, so the body
        // must not be serialized a second time after this point.
        var token = SveaAuthHelper.CreateToken(settings.MerchantId, settings.CheckoutSecret, bodyJson, date);

        if (_showDebugInfo)
            await SveaDebugLogAsync($"Svea > {method} {requestUri}" +
                $" | MerchantId={settings.MerchantId?.Trim()}" +
                $" | Secret={SveaAuthHelper.MaskSecret(settings.CheckoutSecret)}" +
                $" | Date={date}{Environment.NewLine}" +
                (logBody ? MaskAuthorization(bodyJson) : "(body omitted)"));

        string responseBody;
        Uri responseLocation;
        Uri responseRequestUri;
        int status;
        string ncoError;
        string ncoContentType;

        try
        {
            // Everything up to reading the headers sits in this try, so timeouts, DNS failures and
            // connection errors all end up in the single catch below.
            using var request = new HttpRequestMessage(method, requestUri);
            request.Headers.TryAddWithoutValidation("Authorization", SveaAuthHelper.AuthorizationHeader(token));
            request.Headers.TryAddWithoutValidation("Timestamp", date);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(SveaCheckoutDefaults.JsonContentType));
            request.Headers.TryAddWithoutValidation("User-Agent", SveaCheckoutDefaults.UserAgent);

            if (hasBody)
            {
                request.Content = new StringContent(bodyJson, Encoding.UTF8, SveaCheckoutDefaults.JsonContentType);
            }

            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            // The timeout applies to sending and receiving headers; when it runs out, the
            // cancellation is caught below and wrapped like any other transport error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SveaCheckoutDefaults.RequestTimeoutSeconds));
            using var response = await client.SendAsync(request, cts.Token);

            status = (int)response.StatusCode;
            responseBody = response.Content != null
                ? await response.Content.ReadAsStringAsync()
                : string.Empty;

            responseLocation = response.Headers.Location;
            if (responseLocation != null && !responseLocation.IsAbsoluteUri)
            {
                responseLocation = new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), responseLocation);
            }

            responseRequestUri = response.RequestMessage?.RequestUri ?? requestUri;

            // The NCO error headers are read only for Checkout API calls; for Admin calls they
            // stay null and BuildSveaException falls back to the body.
            ncoError = isCheckoutApi ? ReadHeader(response, "Svea-NCO-Error-Code") : null;
            ncoContentType = isCheckoutApi ? ReadHeader(response, "Svea-NCO-Error-ContentType") : null;
        }
        catch (Exception ex)
        {
            if (_showDebugInfo) await SveaDebugLogAsync($"Svea: {method} {requestUri} transport error: {ex.Message}");
            // This wrapper carries no HTTP status, unlike the SveaException built for error
            // responses.
            throw new SveaException($"Svea Checkout API request failed: {ex.Message}", ex);
        }

        if (_showDebugInfo)
            await SveaDebugLogAsync($"Svea < {method} {requestUri} | HTTP status {status}" +
                (responseLocation != null ? $" | Location={responseLocation}" : "") +
                (responseRequestUri != requestUri ? $" | Final={responseRequestUri}" : "") +
                (ncoError != null || ncoContentType != null ? " | NCO-Error=" + ncoError + " " + ncoContentType : "") +
                $"{Environment.NewLine}{(logBody ? MaskAuthorization(responseBody) : "(body omitted)")}");

        // With throwOnError off the caller gets the status and raw body and decides itself, as
        // GetAdminOrderAsync, GetTaskAsync and TestCredentialsAsync do.
        if (status >= 400)
        {
            if (throwOnError)
                throw BuildSveaException(status, responseBody, ncoError, ncoContentType);

            return new SveaCallResult<T>(default, status, responseLocation, responseBody, responseRequestUri);
        }

        // Calls typed as object, non-2xx results such as 303 and empty bodies skip
        // deserialization; Data stays default, but Status, Location and RawBody are still
        // returned.
        if (typeof(T) == typeof(object) || !IsSuccess(status) || string.IsNullOrWhiteSpace(responseBody))
        {
            return new SveaCallResult<T>(default, status, responseLocation, responseBody, responseRequestUri);
        }

        try
        {
            // The lenient deserializer collects the values the DTOs could not take.
            var skipped = new List<string>();
            var data = this.DeserializeLenient<T>(responseBody, skipped);

            // Unmapped values are logged only as a note and do not fail the call; the partly
            // filled DTO is returned.
            if (skipped.Count > 0)
                await SveaDebugLogAsync($"Svea NOTE: {method} {requestUri} — value(s) could not be mapped: " +
                    $"{string.Join("; ", skipped)}");

            return new SveaCallResult<T>(data, status, responseLocation, responseBody, responseRequestUri);
        }
        catch (Exception ex)
        {
            // Only errors the lenient handler did not swallow get here, for example a body that is
            // not JSON at all.
            throw new SveaException($"Svea Checkout API returned an unreadable response (HTTP {status}): {ex.Message}", ex);
        }
    }

    /// <summary>Maps an HTTP error to <see cref="SveaException"/>, enriched from the NCO header or JSON body.</summary>
    private static SveaException BuildSveaException(int statusCode,
        string responseBody,
        string ncoErrorCode,
        string ncoContentType)
    {
        // The NCO headers take priority; the body is parsed only when the header gives no message.
        var code = ncoErrorCode;
        var message = ncoContentType;

        if (string.IsNullOrWhiteSpace(message) && !string.IsNullOrWhiteSpace(responseBody))
        {
            try
            {
                var error = JsonConvert.DeserializeObject<SveaError>(responseBody);
                if (error != null)
                {
                    // A code from the header is kept even when the body has its own code.
                    if (code == null)
                        code = error.Code;

                    message = error.Message;

                    // 'errors' is a LIST of SveaErrorItem, not a key/value map — take the first
                    // entry with a non-empty ErrorMessage and fold it into the message.
                    var firstError = error.Errors?.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e?.ErrorMessage));
                    if (firstError != null)
                    {
                        // Joins the top-level message and the first item message: "Validation
                        // failed." and "Amount too large" give "Validation failed: Amount too
                        // large".
                        message = string.IsNullOrWhiteSpace(message)
                            ? firstError.ErrorMessage
                            : $"{message.Trim().TrimEnd('.')}: {firstError.ErrorMessage}";
                    }
                }
            }
            catch
            {
                // not JSON — ignore, keep the raw body below
            }

            // A raw body is used as the message only when it does not start with "<", which keeps
            // HTML error pages out; it is trimmed and cut to 300 characters.
            if (string.IsNullOrWhiteSpace(message) && !responseBody.TrimStart().StartsWith("<"))
                message = Truncate(responseBody, 300);
        }

        // Auth failures with nothing readable in them still get a fixed invalid-credentials
        // message.
        if (statusCode == 401 || statusCode == 403)
        {
            if (string.IsNullOrWhiteSpace(message))
                message = SveaCheckoutDefaults.ErrInvalidCredentials;
        }

        return new SveaException(statusCode, code, message, responseBody);
    }

    /// <summary>
    /// True when the location is an absolute HTTPS URI on the admin host.
    /// </summary>
    private static bool IsAdminLocation(Uri location, SveaCheckoutSettings settings)
    {
        // Only absolute HTTPS URIs can pass; relative or HTTP locations are rejected before the
        // host is compared.
        if (location == null || !location.IsAbsoluteUri || location.Scheme != Uri.UriSchemeHttps)
            return false;

        var adminUri = new Uri(ResolveAdminBaseUrl(settings));

        // The host is compared with the admin host of the environment that the same settings
        // select, ignoring case.
        return string.Equals(location.Host, adminUri.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Normalizes a <see cref="SveaCallResult{T}"/> into a <see cref="SveaTask"/>.</summary>
    private static SveaTask ToTask<T>(SveaCallResult<T> result, Func<string, bool> bodyIndicatesTask)
    {
        // A body that the caller's predicate recognizes means the work is still running; the
        // Location is copied to both ResourceUri and TaskUri.
        if (!string.IsNullOrWhiteSpace(result.RawBody) && bodyIndicatesTask(result.RawBody))
        {
            return new SveaTask
            {
                Status = SveaTask.StatusInProgress,
                ResourceUri = result.Location?.ToString(),
                TaskUri = result.Location
            };
        }

        // Without a recognized body, a Location header alone counts as finished work, with the
        // Location kept as TaskUri.
        if (result.Location != null)
        {
            return new SveaTask
            {
                Status = SveaTask.StatusCompleted,
                TaskUri = result.Location
            };
        }

        // Neither a recognized body nor a Location gives Unknown, and the caller cannot poll it.
        return new SveaTask { Status = SveaTask.StatusUnknown };
    }

    /// <summary>True when the raw JSON body contains at least one of the named properties.</summary>
    private static bool BodyHasProperty(string rawBody, params string[] propertyNames)
    {
        try
        {
            // Any parse failure, or a root that is an array or a value instead of an object,
            // counts as "property absent".
            var token = JToken.Parse(rawBody);
            if (token is not JObject obj)
                return false;

            return propertyNames.Any(n => obj.Property(n, StringComparison.OrdinalIgnoreCase) != null);
        }
        catch
        {
            return false;
        }
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public virtual async Task<SveaCheckoutOrder> CreateOrderAsync(SveaCreateOrderRequest request,
        SveaCheckoutSettings settings)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        var result = await SendAsync<SveaCheckoutOrder>(HttpMethod.Post,
            ResolveCheckoutBaseUrl(settings),
            SveaCheckoutDefaults.CheckoutOrdersPath,
            request,
            settings,
            isCheckoutApi: true);

        // Data is null when the response body was empty.
        return result.Data;
    }

    /// <inheritdoc />
    public virtual async Task<SveaCheckoutOrder> GetCheckoutOrderAsync(long sveaOrderId,
        SveaCheckoutSettings settings)
    {
        var result = await SendAsync<SveaCheckoutOrder>(HttpMethod.Get,
            ResolveCheckoutBaseUrl(settings),
            SveaCheckoutDefaults.CheckoutOrdersPath + "/" + FormatOrderId(sveaOrderId),
            null,
            settings,
            isCheckoutApi: true);

        return result.Data;
    }

    /// <inheritdoc />
    public virtual async Task<SveaCheckoutOrder> UpdateOrderAsync(long sveaOrderId,
        SveaUpdateOrderRequest request,
        SveaCheckoutSettings settings)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        var result = await SendAsync<SveaCheckoutOrder>(HttpMethod.Put,
            ResolveCheckoutBaseUrl(settings),
            SveaCheckoutDefaults.CheckoutOrdersPath + "/" + FormatOrderId(sveaOrderId),
            request,
            settings,
            isCheckoutApi: true);

        return result.Data;
    }

    /// <inheritdoc />
    public virtual async Task<SveaAdminOrder> GetAdminOrderAsync(long sveaOrderId, SveaCheckoutSettings settings)
    {
        var result = await SendAsync<SveaAdminOrder>(HttpMethod.Get,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId),
            null,
            settings,
            isCheckoutApi: false,
            logBody: true,
            throwOnError: false);

        // A missing admin order is returned as null rather than thrown, because this call sets
        // throwOnError off.
        if (result.Status == 404)
            return null;
        // Other errors are rebuilt here without NCO headers, since Admin calls never read them.
        if (result.Status >= 400)
            throw BuildSveaException(result.Status, result.RawBody, null, null);

        return result.Data;
    }

    /// <inheritdoc />
    public virtual async Task<SveaTask> DeliverOrderAsync(long sveaOrderId,
        SveaDeliveryRequest request,
        SveaCheckoutSettings settings)
    {
        if (request == null)
            request = new SveaDeliveryRequest();

        // The shared serializer settings would leave a null list out of the JSON, so an empty list
        // makes sure the property is always sent.
        request.OrderRowIds ??= new List<long>();

        var result = await SendAsync<object>(HttpMethod.Post,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId) +
            SveaCheckoutDefaults.AdminDeliveriesSegment,
            request,
            settings,
            isCheckoutApi: false);

        // A body with the task resource property marks the delivery as in progress; otherwise
        // ToTask decides from the Location header.
        return ToTask(result, body => BodyHasProperty(body, SveaCheckoutDefaults.JsonTaskResourceUri));
    }

    /// <inheritdoc />
    public virtual async Task CancelOrderAsync(long sveaOrderId, SveaCheckoutSettings settings)
    {
        // PATCH with IsCancelled set to true; the response body is ignored, and error statuses
        // throw from SendAsync.
        await SendAsync<object>(HttpMethod.Patch,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId),
            new SveaCancelRequest { IsCancelled = true },
            settings,
            isCheckoutApi: false);
    }

    /// <inheritdoc />
    public virtual async Task<SveaCreditResponse> CreditAmountAsync(long sveaOrderId,
        long deliveryId,
        long creditedAmountTotal,
        SveaCheckoutSettings settings)
    {
        // The delivery id is validated and formatted the same way as the order id, so a delivery
        // id of zero is rejected before sending.
        var result = await SendAsync<SveaCreditResponse>(HttpMethod.Patch,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId) +
            SveaCheckoutDefaults.AdminDeliveriesSegment + "/" + FormatOrderId(deliveryId),
            new SveaCreditAmountRequest { CreditedAmount = creditedAmountTotal },
            settings,
            isCheckoutApi: false);

        // An empty success body still yields a response object, so callers can always read TaskUri
        // and HttpStatus.
        var response = result.Data ?? new SveaCreditResponse();
        response.TaskUri = result.Location;
        response.HttpStatus = result.Status;

        return response;
    }

    /// <inheritdoc />
    public virtual async Task<SveaTask> CreditNewRowAsync(long sveaOrderId,
        long deliveryId,
        SveaCreditOrderRow row,
        SveaCheckoutSettings settings)
    {
        if (row == null)
            throw new ArgumentNullException(nameof(row));

        var result = await SendAsync<object>(HttpMethod.Post,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId) +
            SveaCheckoutDefaults.AdminDeliveriesSegment + "/" + FormatOrderId(deliveryId) +
            SveaCheckoutDefaults.AdminCreditSuffix,
            new SveaCreditNewRowRequest { NewCreditOrderRow = row },
            settings,
            isCheckoutApi: false);

        // For credits on new rows a credited order id property in the body marks the task as in
        // progress.
        return ToTask(result, body => BodyHasProperty(body, SveaCheckoutDefaults.JsonCreditedOrderId));
    }

    /// <inheritdoc />
    public virtual async Task<SveaTask> CreditNewRowsAsync(long sveaOrderId,
        long deliveryId,
        IList<SveaCreditOrderRow> rows,
        SveaCheckoutSettings settings)
    {
        // An empty list is rejected with the same ArgumentNullException as a null one.
        if (rows == null || rows.Count == 0)
            throw new ArgumentNullException(nameof(rows));

        var result = await SendAsync<object>(HttpMethod.Post,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId) +
            SveaCheckoutDefaults.AdminDeliveriesSegment + "/" + FormatOrderId(deliveryId) +
            SveaCheckoutDefaults.AdminCreditSuffix,
            new SveaCreditNewRowsRequest { NewCreditOrderRows = rows.ToList() },
            settings,
            isCheckoutApi: false);

        return ToTask(result, body => BodyHasProperty(body, SveaCheckoutDefaults.JsonCreditedOrderId));
    }

    /// <inheritdoc />
    public virtual async Task<SveaTask> CreditOrderRowsAsync(long sveaOrderId,
        long deliveryId,
        IList<long> orderRowIds,
        SveaCheckoutSettings settings)
    {
        var result = await SendAsync<object>(HttpMethod.Post,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId) +
            SveaCheckoutDefaults.AdminDeliveriesSegment + "/" + FormatOrderId(deliveryId) +
            SveaCheckoutDefaults.AdminCreditRowsSuffix,
            new SveaCreditOrderRowsRequest { OrderRowIds = orderRowIds?.ToList() ?? new List<long>() },
            settings,
            isCheckoutApi: false);

        return ToTask(result, body => BodyHasProperty(body, SveaCheckoutDefaults.JsonTaskResourceUri));
    }

    /// <inheritdoc />
    public virtual async Task UpdateOrderMetadataAsync(long sveaOrderId,
        IDictionary<string, string> values,
        SveaCheckoutSettings settings)
    {
        // Nothing to write: returns without a request, so no credentials are checked in this case.
        if (values == null || values.Count == 0)
            return;

        var request = new SveaMetadataRequest
        {
            Metadata = values
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
                .Take(50)
                .Select(kv => new SveaMetadataItem
                {
                    Key = Truncate(kv.Key, 50),
                    Value = Truncate(kv.Value ?? "", 500)
                })
                .ToList()
        };

        await SendAsync<object>(HttpMethod.Put,
            ResolveAdminBaseUrl(settings),
            SveaCheckoutDefaults.AdminOrdersPath + "/" + FormatOrderId(sveaOrderId) +
            SveaCheckoutDefaults.AdminOrderMetadataSuffix,
            request,
            settings,
            isCheckoutApi: false);
    }

    /// <inheritdoc />
    public virtual async Task<SveaTask> GetTaskAsync(Uri taskUri, SveaCheckoutSettings settings)
    {
        // Only URIs on the admin host are polled, so the signed request is never sent to any other
        // host; a rejected URI returns Unknown without a request.
        if (!IsAdminLocation(taskUri, settings))
        {
            await SveaDebugLogAsync($"Svea: Rejected task URI {taskUri} (outside the admin host).");
            return new SveaTask { Status = SveaTask.StatusUnknown, TaskUri = taskUri };
        }

        // The task URI is used as the full base URL with an empty relative path; errors are
        // returned instead of thrown so they can be sorted below.
        var result = await SendAsync<object>(HttpMethod.Get,
            taskUri.ToString(),
            "",
            null,
            settings,
            isCheckoutApi: false,
            logBody: true,
            throwOnError: false);

        // A 303 means the task is done, and its Location points to the resulting resource.
        if (result.Status == 303)
        {
            return new SveaTask
            {
                Status = SveaTask.StatusCompleted,
                ResourceUri = result.Location?.ToString(),
                TaskUri = taskUri
            };
        }

        // These statuses give Unknown instead of an exception, so a poll loop ends without an
        // error.
        if (result.Status == 401 || result.Status == 403 || result.Status == 404)
        {
            return new SveaTask { Status = SveaTask.StatusUnknown, TaskUri = taskUri };
        }

        if (result.Status >= 400)
        {
            throw BuildSveaException(result.Status, result.RawBody, null, null);
        }

        // An empty 2xx or other non-error body carries no status, so the task stays Unknown.
        if (string.IsNullOrWhiteSpace(result.RawBody))
        {
            return new SveaTask { Status = SveaTask.StatusUnknown, TaskUri = taskUri };
        }

        try
        {
            var token = JToken.Parse(result.RawBody);
            if (token is JObject obj)
            {
                // A body with a status field is a task document and is read as a SveaTask, with
                // the polled URI put back in.
                if (obj.Property(SveaCheckoutDefaults.JsonStatus, StringComparison.OrdinalIgnoreCase) != null)
                {
                    var task = token.ToObject<SveaTask>() ?? new SveaTask();
                    task.TaskUri = taskUri;
                    return task;
                }

                // A body shaped like the resource itself (task resource, order id or payment
                // status) means the request ended at the resource, so its final request URI
                // becomes the ResourceUri.
                if (obj.Property(SveaCheckoutDefaults.JsonTaskResourceUri, StringComparison.OrdinalIgnoreCase) != null ||
                    obj.Property(SveaCheckoutDefaults.JsonOrderId, StringComparison.OrdinalIgnoreCase) != null ||
                    obj.Property(SveaCheckoutDefaults.JsonPaymentStatus, StringComparison.OrdinalIgnoreCase) != null)
                {
                    return new SveaTask
                    {
                        Status = SveaTask.StatusCompleted,
                        ResourceUri = result.RequestUri?.ToString(),
                        TaskUri = taskUri
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // Parse failures are logged only in debug mode, and the method goes on to return
            // Unknown.
            await SveaDebugLogAsync($"Svea: GetTaskAsync({taskUri}) could not parse a 200 response ({ex.Message}).");
        }

        return new SveaTask { Status = SveaTask.StatusUnknown, TaskUri = taskUri };
    }

    /// <inheritdoc />
    public virtual async Task<SveaTask> WaitForTaskAsync(SveaTask task,
        SveaCheckoutSettings settings,
        int maxSeconds)
    {
        // Returns the task as it is when there is nothing to poll: no task, no TaskUri, not in
        // progress, or a ResourceUri already set.
        if (task == null || task.TaskUri == null || !task.IsInProgress || !string.IsNullOrWhiteSpace(task.ResourceUri))
            return task;

        maxSeconds = Math.Max(1, maxSeconds);
        var interval = Math.Max(250, SveaCheckoutDefaults.TaskPollIntervalMs);
        // Bounds the loop by count as well as time: with maxSeconds 10 and an interval of 1000 ms,
        // maxPolls is 10000 / 1000 + 1 = 11. The interval is at least 250 ms, and maxSeconds is at
        // least 1.
        var maxPolls = (maxSeconds * 1000) / interval + 1;
        var deadline = DateTime.UtcNow.AddSeconds(maxSeconds);
        int polls = 0;

        while (polls < maxPolls && DateTime.UtcNow < deadline)
        {
            // The delay comes before each poll, so the first check happens one interval after the
            // call.
            await Task.Delay(interval);
            polls++;

            try
            {
                var resolved = await this.GetTaskAsync(task.TaskUri, settings);
                if (resolved != null)
                {
                    // GetTaskAsync results may lack the id, so the id and URI of the earlier task
                    // are kept when the new ones are missing.
                    resolved.TaskUri ??= task.TaskUri;

                    if (resolved.Id <= 0)
                        resolved.Id = task.Id;

                    task = resolved;
                }
            }
            catch (Exception ex)
            {
                await SveaDebugLogAsync($"Svea: Task {task.TaskUri} polling failed after {polls} attempt(s): {ex.Message}");
                // A failed poll stops the loop and returns the last known task instead of
                // throwing.
                break;
            }

            // Stops as soon as the task leaves the in-progress state or gains a resource URI.
            if (!task.IsInProgress || !string.IsNullOrWhiteSpace(task.ResourceUri))
                break;
        }

        if (_showDebugInfo)
        {
            await SveaDebugLogAsync($"Svea: Task {task.TaskUri} resolved to {task} after {polls} poll(s); resource={task.ResourceUri ?? "(none)"}");
        }

        return task;
    }

    /// <summary>Tests the merchant credentials with a disposable Checkout API call.</summary>
    public virtual async Task<string> TestCredentialsAsync(SveaCheckoutSettings settings)
    {
        var baseUrl = ResolveCheckoutBaseUrl(settings);

        var result = await SendAsync<object>(HttpMethod.Get,
            baseUrl,
            SveaCheckoutDefaults.CheckoutOrdersPath + "/1",
            null,
            settings,
            isCheckoutApi: true,
            logBody: false,
            throwOnError: false);

        var host = new Uri(baseUrl).Host;

        // Only auth failures are reported as credential errors; they go through BuildSveaException
        // to get the fixed invalid-credentials message when nothing else is known.
        if (result.Status == 401 || result.Status == 403)
        {
            throw BuildSveaException(result.Status, result.RawBody, null, null);
        }

        if (IsSuccess(result.Status) || result.Status == 404 ||
            result.Status == 400)
        {
            if (result.Status == 400)
            {
                // A 400 counts as handled but proves less, so debug mode logs that the credentials
                // are still unverified.
                await SveaDebugLogAsync("Svea: Test request answered HTTP 400 at " + host +
                    "; the Merchant ID and Client Secret are unverified.");
            }

            return $"Test request was handled: HTTP {result.Status} at {host}";
        }

        // Any other status, such as 5xx, becomes an exception that names the host and keeps the
        // raw body.
        throw new SveaException(result.Status, null,
            $"Svea Checkout API returned HTTP {result.Status} at {host}.", result.RawBody);
    }

    #endregion

    #region Nested types

    /// <summary>Outcome of one Svea API call.</summary>
    private sealed record SveaCallResult<T>(T Data, int Status, Uri Location, string RawBody, Uri RequestUri);

    #endregion
}
