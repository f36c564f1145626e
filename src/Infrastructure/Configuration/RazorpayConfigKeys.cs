/*
 * Names the plugin configuration keys for the API key pair, the currency and extra currencies, and
 * the webhook secret.
 */
namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Configuration;

internal static class RazorpayConfigKeys
{
    public const string KeyId = "key_id";

    public const string KeySecret = "key_secret";

    public const string Currency = "currency";

    public const string ExtraCurrencies = "extra_currencies";

    public const string WebhookSecret = "webhook_secret";
}
