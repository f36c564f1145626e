/*
 * Holds a Razorpay key pair that is validated once at construction, so both properties are never
 * null, empty or whitespace afterwards, and compares pairs by value.
 */
namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Configuration;

/// <summary>
/// The Razorpay account's API credentials. The secret is redacted from
/// <see cref="object.ToString"/>.
/// </summary>
internal sealed class RazorpayClientOptions
{
    public RazorpayClientOptions(string keyId, string keySecret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(keySecret);
        KeyId = keyId;
        KeySecret = keySecret;
    }

    public string KeyId { get; }
    public string KeySecret { get; }

    /// <summary>
    /// Both parts must match exactly and case-sensitively, so the same key id with a rotated secret
    /// counts as different.
    /// </summary>
    public bool SameAs(RazorpayClientOptions other) =>
        string.Equals(KeyId, other.KeyId, StringComparison.Ordinal) &&
        string.Equals(KeySecret, other.KeySecret, StringComparison.Ordinal);

    public override string ToString() => $"RazorpayClientOptions {{ KeyId = {KeyId}, KeySecret = *** }}";
}
