// Stand-in for Razorpay's REST API, which can't be reached here: one account kept in memory, answering the
// six calls in src/Infrastructure/RazorpayEndpoints.cs with the JSON shapes src/Infrastructure/Dtos read.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Razorpay.StandIn;

/// <summary>
/// One Razorpay account as an in-process <see cref="HttpMessageHandler"/>. Entities are kept as the JSON
/// Razorpay answers with. Nothing is paid until <see cref="Pay"/> does what the customer does on
/// Razorpay's page.
/// </summary>
public sealed class RazorpayStandIn : HttpMessageHandler
{
    private readonly string _credentials;
    private readonly byte[] _webhookSecret;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, JsonObject> _links = [];
    private readonly Dictionary<string, JsonObject> _payments = [];
    private readonly List<JsonObject> _refunds = [];
    private int _lastId;

    public RazorpayStandIn(string keyId, string keySecret, string webhookSecret, TimeProvider? time = null)
    {
        _credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(keyId + ":" + keySecret));
        _webhookSecret = Encoding.UTF8.GetBytes(webhookSecret);
        _time = time ?? TimeProvider.System;
    }

    private long Now => _time.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>
    /// The customer pays a created link in full: a captured payment of its amount is added, the link turns
    /// paid, and the <c>payment_link.paid</c> webhook Razorpay would send is answered with its signature.
    /// </summary>
    public (byte[] Body, string Signature) Pay(string linkId)
    {
        lock (_gate)
        {
            var link = _links.GetValueOrDefault(linkId) ?? throw new KeyNotFoundException($"No payment link {linkId}.");
            if (Status(link) != "created")
            {
                throw new InvalidOperationException($"Payment link {linkId} is {link["status"]} and can't be paid.");
            }

            var payment = new JsonObject
            {
                ["id"] = NewId("pay"), ["entity"] = "payment", ["amount"] = link["amount"]!.DeepClone(),
                ["currency"] = link["currency"]!.DeepClone(), ["status"] = "captured", ["amount_refunded"] = 0L,
                ["created_at"] = Now,
            };
            _payments[(string)payment["id"]!] = payment;
            link["payments"] = new JsonArray(new JsonObject
            {
                ["payment_id"] = payment["id"]!.DeepClone(), ["amount"] = payment["amount"]!.DeepClone(),
            });
            link["amount_paid"] = link["amount"]!.DeepClone();
            link["status"] = "paid";

            var body = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["entity"] = "event",
                ["event"] = "payment_link.paid",
                ["contains"] = new JsonArray("payment_link", "payment"),
                ["payload"] = new JsonObject
                {
                    ["payment_link"] = new JsonObject { ["entity"] = View(link).DeepClone() },
                    ["payment"] = new JsonObject { ["entity"] = payment.DeepClone() },
                },
                ["created_at"] = Now,
            }.ToJsonString());
            return (body, Convert.ToHexStringLower(HMACSHA256.HashData(_webhookSecret, body)));
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var text = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        int status;
        string answer;
        try
        {
            if (request.Headers.Authorization is not { Scheme: "Basic" } auth || auth.Parameter != _credentials)
            {
                throw new Refusal(401, "Authentication failed");
            }

            var body = ReadBody(text);
            var uri = request.RequestUri!;
            var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            lock (_gate)
            {
                // Only these six routes are answered here; any other Razorpay endpoint gets this
                // stub's 404.
                answer = ((request.Method.Method, path) switch
                {
                    ("POST", ["v1", "payment_links"]) => CreateLink(body),
                    ("GET", ["v1", "payment_links", var id]) => View(Find(_links, id)),
                    ("POST", ["v1", "payment_links", var id, "cancel"]) => Cancel(Find(_links, id)),
                    ("POST", ["v1", "payments", var id, "refund"]) => Refund(Find(_payments, id), body),
                    ("GET", ["v1", "payments", var id, "refunds"]) => Refunds(Find(_payments, id), HttpUtility.ParseQueryString(uri.Query)["count"]),
                    ("GET", ["v1", "refunds", var id]) => _refunds.Find(r => (string?)r["id"] == id) ?? throw UnknownId(),
                    _ => throw new Refusal(404, "The requested URL was not found on the server."),
                }).ToJsonString();
            }
            status = 200;
        }
        catch (Refusal refusal)
        {
            status = refusal.Status;
            answer = new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = "BAD_REQUEST_ERROR", ["description"] = refusal.Message,
                    ["reason"] = refusal.Reason, ["field"] = refusal.Field,
                },
            }.ToJsonString();
        }

        return new HttpResponseMessage((System.Net.HttpStatusCode)status)
        {
            RequestMessage = request,
            Content = new StringContent(answer, Encoding.UTF8, "application/json"),
        };
    }

    private JsonObject CreateLink(JsonObject? body)
    {
        // The link keeps what the caller sent (amount, currency, reference_id, expire_by, customer, …).
        var link = body?.DeepClone().AsObject() ?? throw Invalid("amount", "The amount field is required.");
        if (!PositiveWhole(link["amount"], out _))
        {
            throw Invalid("amount", "The amount must be a positive integer in the currency's subunit.");
        }
        if (link["currency"] is not JsonValue currency || currency.GetValueKind() != JsonValueKind.String || ((string)currency!).Length != 3)
        {
            throw Invalid("currency", "The currency must be a three-letter code.");
        }
        if (link["expire_by"] is { } expireBy && (!PositiveWhole(expireBy, out var at) || at <= Now))
        {
            throw Invalid("expire_by", "expire_by must be a time in the future.");
        }

        var id = NewId("plink");
        link["id"] = id;
        link["short_url"] = "https://rzp.io/rzp/" + id;
        link["status"] = "created";
        link["amount_paid"] = 0;
        link["payments"] = null;
        link["created_at"] = Now;
        _links[id] = link;
        return View(link);
    }

    private JsonObject Cancel(JsonObject link)
    {
        var status = Status(link);
        if (status != "created")
        {
            throw new Refusal(400, $"Payment link cannot be cancelled as it is already {status}.");
        }
        link["status"] = "cancelled";
        return View(link);
    }

    private JsonObject Refund(JsonObject payment, JsonObject? body)
    {
        var unrefunded = (long)payment["amount"]! - (long)payment["amount_refunded"]!;
        if ((string?)payment["status"] != "captured")
        {
            throw new Refusal(400, $"The payment is {payment["status"]} and can't be refunded.");
        }
        if (!PositiveWhole(body?["amount"], out var amount) || amount > unrefunded)
        {
            throw Invalid("amount", "The refund amount must be positive and no more than the unrefunded amount.");
        }

        // Every refund is answered processed at once, whereas Razorpay can first answer a refund
        // as pending and process it later.
        var refund = new JsonObject
        {
            ["id"] = NewId("rfnd"), ["entity"] = "refund", ["amount"] = amount, ["currency"] = payment["currency"]!.DeepClone(),
            ["payment_id"] = payment["id"]!.DeepClone(), ["notes"] = body!["notes"]?.DeepClone() ?? new JsonArray(),
            ["status"] = "processed", ["speed_requested"] = body["speed"]?.DeepClone() ?? "normal", ["created_at"] = Now,
        };
        _refunds.Add(refund);
        payment["amount_refunded"] = (long)payment["amount_refunded"]! + amount;
        if (amount == unrefunded)
        {
            payment["status"] = "refunded";
        }
        return refund;
    }

    /// <summary>The payment's refunds, newest first, at most <paramref name="count"/> (10 when not asked).</summary>
    private JsonObject Refunds(JsonObject payment, string? count)
    {
        var take = count is null ? 10 : int.TryParse(count, out var n) && n is >= 1 and <= 100 ? n : throw Invalid("count", "count must be between 1 and 100.");
        var items = _refunds.Where(r => (string?)r["payment_id"] == (string?)payment["id"]).Reverse().Take(take)
            .Select(r => (JsonNode)r.DeepClone()).ToArray();
        return new JsonObject { ["entity"] = "collection", ["count"] = items.Length, ["items"] = new JsonArray(items) };
    }

    /// <summary>The link as Razorpay answers it: expired once its time has passed, with its payments' current states.</summary>
    private JsonObject View(JsonObject link)
    {
        Status(link);
        foreach (var payment in link["payments"]?.AsArray() ?? [])
        {
            payment!["status"] = _payments[(string)payment["payment_id"]!]["status"]!.DeepClone();
        }
        return link;
    }

    private string Status(JsonObject link)
    {
        if ((string?)link["status"] == "created" && link["expire_by"] is { } expireBy && (long)expireBy <= Now)
        {
            link["status"] = "expired";
        }
        return (string)link["status"]!;
    }

    private string NewId(string prefix) => prefix + "_" + ++_lastId;

    private static JsonObject Find(Dictionary<string, JsonObject> entities, string id) =>
        entities.GetValueOrDefault(id) ?? throw UnknownId();

    private static JsonObject? ReadBody(string? text)
    {
        try
        {
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new Refusal(400, "The request body is not a JSON object.");
        }
    }

    private static bool PositiveWhole(JsonNode? node, out long value)
    {
        value = 0;
        return node is JsonValue number && number.GetValueKind() == JsonValueKind.Number && number.TryGetValue(out value) && value > 0;
    }

    private static Refusal UnknownId() => new(400, "The id provided does not exist", "id");

    private static Refusal Invalid(string field, string description) => new(400, description, field, "input_validation_failed");

    /// <summary>A request Razorpay turns away, answered in its error shape.</summary>
    private sealed class Refusal(int status, string description, string? field = null, string? reason = null)
        : Exception(description)
    {
        public int Status { get; } = status;

        public string? Field { get; } = field;

        public string? Reason { get; } = reason;
    }
}
