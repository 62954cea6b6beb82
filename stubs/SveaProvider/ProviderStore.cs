/*
 * Stands in for the payment provider's Checkout API and Payment Admin API: the in-memory state
 * (checkout orders, admin orders, deliveries, credits, tasks) and the rules that change it.
 * Property names follow the plug-in's JsonProperty attributes (src/Domain/Api/*.cs); action names
 * follow src/Services/Constants.cs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SveaProvider;

/// <summary>An error answered with the error JSON that the client reads (Code, Message, Errors).</summary>
public class ProviderException : Exception
{
    public ProviderException(int status, string code, string message, string field = null) : base(message)
    {
        Status = status;
        Code = code;
        Field = field;
    }

    public int Status { get; }
    public string Code { get; }
    public string Field { get; }
}

public class AdminOrderRow
{
    public long OrderRowId { get; set; }
    public string ArticleNumber { get; set; }
    public string Name { get; set; }
    public long Quantity { get; set; }
    public long UnitPrice { get; set; }
    public long DiscountPercent { get; set; }
    public long DiscountAmount { get; set; }
    public long VatPercent { get; set; }
    public string Unit { get; set; }
    public bool IsCancelled { get; set; }
    public List<string> Actions { get; set; } = new();

    [JsonIgnore]
    public bool IsCredited { get; set; }

    public long Total() => ProviderStore.RowTotal(UnitPrice, Quantity, DiscountPercent, DiscountAmount);

    public AdminOrderRow Copy() => (AdminOrderRow)MemberwiseClone();
}

public class AdminCredit
{
    public long Amount { get; set; }
    public List<AdminOrderRow> OrderRows { get; set; } = new();
    public List<string> Actions { get; set; } = new();
}

public class AdminDelivery
{
    public long Id { get; set; }
    public string CreationDate { get; set; }
    public long DeliveryAmount { get; set; }
    public long CreditedAmount { get; set; }
    public List<AdminOrderRow> OrderRows { get; set; } = new();
    public List<AdminCredit> Credits { get; set; } = new();
    public List<string> Actions { get; set; } = new();
}

public class AdminOrder
{
    public long Id { get; set; }
    public string Currency { get; set; }
    public string MerchantOrderId { get; set; }
    public string OrderStatus { get; set; }
    public string PaymentType { get; set; }
    public long OrderAmount { get; set; }
    public long CancelledAmount { get; set; }
    public string EmailAddress { get; set; }
    public string PhoneNumber { get; set; }
    public bool IsCompany { get; set; }
    public string CreationDate { get; set; }
    public JObject BillingAddress { get; set; }
    public JObject ShippingAddress { get; set; }
    public JObject OrderMetadata { get; set; } = new();
    public List<string> Actions { get; set; } = new();
    public List<AdminOrderRow> OrderRows { get; set; } = new();
    public List<AdminDelivery> Deliveries { get; set; } = new();
}

public class ProviderTask
{
    public long Id { get; set; }
    public string Status { get; set; }
    public string ResourceUri { get; set; }
}

/// <summary>What the customer enters on the pay page.</summary>
public record PayerInput(string PaymentType, string Email, string Phone, string FirstName, string LastName,
    string StreetAddress, string PostalCode, string City);

public class ProviderStore
{
    // Checkout order statuses (src/Services/SveaCheckoutStatus.cs) and the admin order statuses
    // that the plug-in checks (SveaCheckoutManager.ResolveState, SveaAdminOrderStatus).
    public const string Created = "Created";
    public const string Final = "Final";
    public const string Cancelled = "Cancelled";
    public const string Authorized = "Authorized";
    public const string Delivered = "Delivered";
    public const string TaskCompleted = "Completed";

    public const string CheckoutOrdersPath = "/checkout-service/v3/orders";
    public const string AdminOrdersPath = "/adminhasta/v3/checkoutorders";
    public const string TasksPath = "/adminhasta/v3/queue";

    private readonly object _lock = new();
    private readonly Dictionary<long, JObject> _checkoutOrders = new();
    private readonly Dictionary<long, AdminOrder> _adminOrders = new();
    private readonly Dictionary<long, ProviderTask> _tasks = new();
    private long _lastOrderId = 1000;
    private long _lastDeliveryId;
    private long _lastTaskId;

    private static readonly JsonSerializer _serializer = JsonSerializer.Create(SveaProviderServer.JsonSettings);

    public static long RowTotal(long unitPrice, long quantity, long discountPercent, long discountAmount)
    {
        // unit price in minor units, quantity in hundredths; one kind of discount at most
        var line = (decimal)unitPrice * quantity / 100m;
        if (discountAmount != 0)
            line -= discountAmount;
        else if (discountPercent != 0)
            line -= line * discountPercent / 10000m;

        return (long)decimal.Round(line, 0, MidpointRounding.AwayFromZero);
    }

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static string Text(JToken token, string name) =>
        (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase) is JValue { Value: not null } v ? v.ToString() : null;

    private static long Number(JToken token, string name) =>
        (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase) is JValue { Type: JTokenType.Integer or JTokenType.Float } v
            ? Convert.ToInt64(v.Value)
            : 0;

    /// <summary>An admin order row from a cart item (or a new credit row) with the given row id.</summary>
    private static AdminOrderRow Row(JToken item, long rowId) => new()
    {
        OrderRowId = rowId,
        ArticleNumber = Text(item, "ArticleNumber"),
        Name = Text(item, "Name"),
        Quantity = Number(item, "Quantity"),
        UnitPrice = Number(item, "UnitPrice"),
        DiscountPercent = Number(item, "DiscountPercent"),
        DiscountAmount = Number(item, "DiscountAmount"),
        VatPercent = Number(item, "VatPercent"),
        Unit = Text(item, "Unit")
    };

    private static JArray Items(JObject order) =>
        (order.GetValue("Cart", StringComparison.OrdinalIgnoreCase) as JObject)?.GetValue("Items", StringComparison.OrdinalIgnoreCase) as JArray;

    public static long CartTotal(JObject order) =>
        Items(order)?.Sum(i => RowTotal(Number(i, "UnitPrice"), Number(i, "Quantity"), Number(i, "DiscountPercent"), Number(i, "DiscountAmount"))) ?? 0;

    private static JObject Compact(JObject value)
    {
        foreach (var property in value.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
            property.Remove();

        return value;
    }

    public static string Status(JObject order) => order.Value<string>("Status");

    public static string MerchantUri(JObject order, string name) =>
        Text(order.GetValue("MerchantSettings", StringComparison.OrdinalIgnoreCase), name);

    #region Checkout API

    public JObject Create(JObject request, Func<long, string> snippet)
    {
        var missing = new[] { "CountryCode", "Currency", "Locale", "ClientOrderNumber" }
            .Where(n => string.IsNullOrWhiteSpace(Text(request, n)))
            .Concat(new[] { "TermsUri", "CheckoutUri", "ConfirmationUri", "PushUri" }
                .Where(n => string.IsNullOrWhiteSpace(MerchantUri(request, n)))
                .Select(n => "MerchantSettings." + n))
            .ToList();
        if (Items(request) is not { Count: > 0 })
            missing.Add("Cart.Items");
        if (missing.Count > 0)
            throw new ProviderException(400, "MissingField", "The order is missing a required value", string.Join(", ", missing));

        lock (_lock)
        {
            var id = ++_lastOrderId;
            var order = (JObject)request.DeepClone();
            order.Remove("OrderId");
            order.Remove("Status");
            order.Remove("Gui");
            order.AddFirst(new JProperty("Gui", new JObject { ["Layout"] = "desktop", ["Snippet"] = snippet(id) }));
            order.AddFirst(new JProperty("Status", Created));
            order.AddFirst(new JProperty("OrderId", id));
            _checkoutOrders[id] = order;

            return (JObject)order.DeepClone();
        }
    }

    public JObject Get(long id)
    {
        lock (_lock)
            return (JObject)FindCheckout(id).DeepClone();
    }

    public JObject Update(long id, JObject body)
    {
        lock (_lock)
        {
            var order = FindCheckout(id);
            if (Status(order) != Created)
                throw new ProviderException(400, "OrderNotEditable", $"Order {id} has status {Status(order)} and can no longer be changed");

            // the sent members replace the stored ones (a PUT replaces Cart and MerchantData as a whole)
            foreach (var property in body.Properties().Where(p => p.Name is not ("OrderId" or "Status" or "Gui")))
                order[property.Name] = property.Value.DeepClone();

            return (JObject)order.DeepClone();
        }
    }

    /// <summary>The customer pays: the order becomes Final and an admin order is opened.</summary>
    public JObject Pay(long id, PayerInput payer)
    {
        lock (_lock)
        {
            var order = FindCheckout(id);
            if (Status(order) != Created)
                throw new ProviderException(400, "OrderNotPayable", $"Order {id} has status {Status(order)}");

            var country = Text(order, "CountryCode");
            var fullName = $"{payer.FirstName} {payer.LastName}".Trim();
            var address = Compact(new JObject
            {
                ["FullName"] = fullName.Length > 0 ? fullName : null,
                ["FirstName"] = payer.FirstName,
                ["LastName"] = payer.LastName,
                ["StreetAddress"] = payer.StreetAddress,
                ["PostalCode"] = payer.PostalCode,
                ["City"] = payer.City,
                ["CountryCode"] = country
            });

            order["Status"] = Final;
            order["PaymentType"] = payer.PaymentType;
            order["Payment"] = new JObject { ["PaymentMethodType"] = payer.PaymentType };
            order["Customer"] = new JObject { ["CountryCode"] = country, ["IsCompany"] = false };
            order["EmailAddress"] = payer.Email;
            order["PhoneNumber"] = payer.Phone;
            order["BillingAddress"] = address;
            order["ShippingAddress"] = address.DeepClone();
            Compact(order);

            var rowId = 0;
            var admin = new AdminOrder
            {
                Id = id,
                Currency = Text(order, "Currency"),
                MerchantOrderId = Text(order, "ClientOrderNumber"),
                OrderStatus = Authorized,
                PaymentType = payer.PaymentType,
                EmailAddress = payer.Email,
                PhoneNumber = payer.Phone,
                CreationDate = Now(),
                BillingAddress = (JObject)address.DeepClone(),
                ShippingAddress = (JObject)address.DeepClone(),
                OrderRows = Items(order).Select(i => Row(i, ++rowId)).ToList()
            };
            admin.OrderAmount = admin.OrderRows.Sum(r => r.Total());
            Refresh(admin);
            _adminOrders[id] = admin;

            return (JObject)order.DeepClone();
        }
    }

    /// <summary>The customer cancels on the pay page.</summary>
    public JObject CancelCheckout(long id)
    {
        lock (_lock)
        {
            var order = FindCheckout(id);
            if (Status(order) != Created)
                throw new ProviderException(400, "OrderNotCancellable", $"Order {id} has status {Status(order)}");

            order["Status"] = Cancelled;

            return (JObject)order.DeepClone();
        }
    }

    private JObject FindCheckout(long id) =>
        _checkoutOrders.TryGetValue(id, out var order)
            ? order
            : throw new ProviderException(404, "NotFound", $"Order {id} was not found");

    #endregion

    #region Payment Admin API

    public JObject GetAdmin(long id)
    {
        lock (_lock)
            return JObject.FromObject(FindAdmin(id), _serializer);
    }

    public (ProviderTask Task, long DeliveryId) Deliver(long id, JObject body)
    {
        lock (_lock)
        {
            var order = FindAdmin(id);
            if (order.OrderStatus != Authorized)
                throw new ProviderException(400, "OrderNotDeliverable", $"Order {id} has status {order.OrderStatus} and cannot be delivered");

            // the whole order is delivered: an empty list, or every row id
            var rowIds = (body["OrderRowIds"] as JArray)?.Select(t => t.Value<long>()).ToHashSet() ?? new HashSet<long>();
            // The provider's admin API can also deliver only some rows for payment types that
            // allow partial delivery; this stub accepts only an empty list or every row id and
            // answers anything else with 400.
            if (rowIds.Count > 0 && !rowIds.SetEquals(order.OrderRows.Select(r => r.OrderRowId)))
                throw new ProviderException(400, "PartialDeliveryNotAllowed", "Only the whole order can be delivered", "OrderRowIds");

            var delivery = new AdminDelivery
            {
                Id = ++_lastDeliveryId,
                CreationDate = Now(),
                DeliveryAmount = order.OrderAmount,
                OrderRows = order.OrderRows.Select(r => r.Copy()).ToList()
            };
            order.Deliveries.Add(delivery);
            order.OrderStatus = Delivered;
            Refresh(order);

            return (NewTask($"{AdminOrdersPath}/{id}/deliveries/{delivery.Id}"), delivery.Id);
        }
    }

    /// <summary>Sets the delivery's credited amount to the given total (it may only grow, up to the delivered amount).</summary>
    public ProviderTask CreditAmount(long id, long deliveryId, JObject body)
    {
        lock (_lock)
        {
            var order = FindAdmin(id);
            var delivery = FindDelivery(order, deliveryId);
            if (!delivery.Actions.Contains("CanCreditAmount"))
                throw new ProviderException(400, "ActionNotAllowed", $"Delivery {deliveryId} of order {id} cannot be credited by amount");
            if (body.GetValue("CreditedAmount", StringComparison.OrdinalIgnoreCase) is not JValue { Type: JTokenType.Integer } value)
                throw new ProviderException(400, "MissingField", "CreditedAmount is required", "CreditedAmount");

            var total = value.Value<long>();
            if (total > delivery.DeliveryAmount)
                throw new ProviderException(400, "AmountTooHigh", $"Credited amount {total} is above the delivered amount {delivery.DeliveryAmount}", "CreditedAmount");
            if (total < delivery.CreditedAmount)
                throw new ProviderException(400, "AmountTooLow", $"Credited amount {total} is below the amount already credited ({delivery.CreditedAmount})", "CreditedAmount");

            if (total > delivery.CreditedAmount)
                delivery.Credits.Add(new AdminCredit { Amount = total - delivery.CreditedAmount });
            delivery.CreditedAmount = total;
            Refresh(order);

            return NewTask($"{AdminOrdersPath}/{id}/deliveries/{deliveryId}");
        }
    }

    /// <summary>Credits new rows (NewCreditOrderRow / NewCreditOrderRows) or existing delivery rows (OrderRowIds; empty = all not yet credited).</summary>
    public ProviderTask CreditRows(long id, long deliveryId, JObject body)
    {
        lock (_lock)
        {
            var order = FindAdmin(id);
            var delivery = FindDelivery(order, deliveryId);
            List<AdminOrderRow> rows;

            if (body["OrderRowIds"] is JArray ids)
            {
                var wanted = ids.Select(t => t.Value<long>()).ToList();
                rows = wanted.Count == 0
                    ? delivery.OrderRows.Where(r => !r.IsCredited).ToList()
                    : wanted.Select(rowId => delivery.OrderRows.FirstOrDefault(r => r.OrderRowId == rowId)
                        ?? throw new ProviderException(400, "RowNotFound", $"Row {rowId} is not part of delivery {deliveryId}", "OrderRowIds")).ToList();
                if (rows.Any(r => r.IsCredited))
                    throw new ProviderException(400, "RowAlreadyCredited", "A row is already credited", "OrderRowIds");
            }
            else
            {
                var newRows = body["NewCreditOrderRows"] as JArray
                    ?? (body["NewCreditOrderRow"] is JObject one ? new JArray(one) : null)
                    ?? throw new ProviderException(400, "MissingField", "NewCreditOrderRow, NewCreditOrderRows or OrderRowIds is required");
                var nextRowId = order.OrderRows.Max(r => r.OrderRowId) + delivery.Credits.Sum(c => c.OrderRows.Count);
                rows = newRows.Select(i => Row(i, ++nextRowId)).ToList();
            }

            var amount = rows.Sum(r => r.Total());
            if (rows.Count == 0 || amount <= 0)
                throw new ProviderException(400, "NothingToCredit", "The rows to credit have no amount");
            if (delivery.CreditedAmount + amount > delivery.DeliveryAmount)
                throw new ProviderException(400, "AmountTooHigh",
                    $"Crediting {amount} would take the credited amount above the delivered amount {delivery.DeliveryAmount} (already credited {delivery.CreditedAmount})");

            rows.ForEach(r => r.IsCredited = true);
            delivery.Credits.Add(new AdminCredit { Amount = amount, OrderRows = rows.Select(r => r.Copy()).ToList() });
            delivery.CreditedAmount += amount;
            Refresh(order);

            return NewTask($"{AdminOrdersPath}/{id}/deliveries/{deliveryId}");
        }
    }

    /// <summary>Cancels the whole undelivered order (body IsCancelled = true).</summary>
    public void Cancel(long id, JObject body)
    {
        lock (_lock)
        {
            var order = FindAdmin(id);
            if (body.GetValue("IsCancelled", StringComparison.OrdinalIgnoreCase)?.Type != JTokenType.Boolean
                || !body.GetValue("IsCancelled", StringComparison.OrdinalIgnoreCase).Value<bool>())
                throw new ProviderException(400, "MissingField", "IsCancelled must be true", "IsCancelled");
            if (order.OrderStatus != Authorized)
                throw new ProviderException(400, "OrderNotCancellable", $"Order {id} has status {order.OrderStatus} and cannot be cancelled");

            order.OrderStatus = Cancelled;
            order.CancelledAmount = order.OrderAmount;
            order.OrderRows.ForEach(r => r.IsCancelled = true);
            Refresh(order);
        }
    }

    /// <summary>Replaces the order metadata with the sent keys.</summary>
    public void SetMetadata(long id, JObject body)
    {
        lock (_lock)
        {
            var order = FindAdmin(id);
            if (body.GetValue("Metadata", StringComparison.OrdinalIgnoreCase) is not JArray items)
                throw new ProviderException(400, "MissingField", "Metadata is required", "Metadata");

            var metadata = new JObject();
            foreach (var item in items.Where(i => !string.IsNullOrWhiteSpace(Text(i, "Key"))))
                metadata[Text(item, "Key")] = Text(item, "Value") ?? "";
            order.OrderMetadata = metadata;
        }
    }

    public ProviderTask GetTask(long taskId)
    {
        lock (_lock)
            return _tasks.TryGetValue(taskId, out var task)
                ? task
                : throw new ProviderException(404, "NotFound", $"Task {taskId} was not found");
    }

    private ProviderTask NewTask(string resourceUri)
    {
        // every change is applied before the answer, so its task is already completed
        var task = new ProviderTask { Id = ++_lastTaskId, Status = TaskCompleted, ResourceUri = resourceUri };
        _tasks[task.Id] = task;

        return task;
    }

    private AdminOrder FindAdmin(long id) =>
        _adminOrders.TryGetValue(id, out var order)
            ? order
            : throw new ProviderException(404, "NotFound", $"Order {id} was not found");

    private static AdminDelivery FindDelivery(AdminOrder order, long deliveryId) =>
        order.Deliveries.FirstOrDefault(d => d.Id == deliveryId)
            ?? throw new ProviderException(404, "NotFound", $"Delivery {deliveryId} of order {order.Id} was not found");

    /// <summary>Sets the actions (src/Services/Constants.cs) that the order and its deliveries now allow.</summary>
    private static void Refresh(AdminOrder order)
    {
        // The provider can also allow row-level changes on an authorized order, such as cancelling
        // or adding rows; this stub offers only delivering or cancelling the whole order.
        order.Actions = order.OrderStatus == Authorized
            ? new List<string> { "CanDeliverOrder", "CanCancelOrder" }
            : new List<string>();

        foreach (var delivery in order.Deliveries)
        {
            var open = delivery.CreditedAmount < delivery.DeliveryAmount;
            foreach (var row in delivery.OrderRows)
                row.Actions = open && !row.IsCredited ? new List<string> { "CanCreditRow" } : new List<string>();

            // card-like payments are credited by amount, invoice-like ones (Invoice, PaymentPlan, AccountCredit) by rows
            delivery.Actions = !open
                ? new List<string>()
                : order.PaymentType is not ("Invoice" or "PaymentPlan" or "AccountCredit")
                    ? new List<string> { "CanCreditAmount" }
                : delivery.OrderRows.Any(r => !r.IsCredited)
                    ? new List<string> { "CanCreditNewRow", "CanCreditOrderRows" }
                    : new List<string> { "CanCreditNewRow" };
        }
    }

    #endregion
}
