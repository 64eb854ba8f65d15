/*
 * Turns a signed token into a License only after every check passes. Verify splits the
 * `lt1.payload.signature` text and decodes both parts with Base64Url. Signed then checks the
 * signature, Read parses the payload, and device, platform and time are matched last. Each failure
 * becomes a LicenseException naming the problem, so callers never receive a partly checked
 * licence.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ListenTranslate.Core;

/// <summary>A signed offline licence. The server signs `lt1.&lt;payload&gt;` with its ECDSA P-256 private
/// key; the client verifies it with the server's public key and reads only what the signature
/// covers. Times are Unix seconds.</summary>
/// <remarks>
/// <c>chk</c> is when the server wants to see the device again, <c>until</c> is how long the
/// licence still opens the app without being seen. A licence that has passed <c>chk</c> but not
/// <c>until</c> still opens the app.
/// </remarks>
public sealed record License(
    string Token,
    string Id,
    string Hint,
    string Device,
    string Platform,
    DateTimeOffset IssuedAt,
    DateTimeOffset CheckAfter,
    DateTimeOffset UsableUntil,
    DateTimeOffset? Expires)
{
    /// <summary>True once it is time to ask the server again.</summary>
    public bool NeedsCheck(DateTimeOffset now) => now >= CheckAfter;

    /// <summary>True while the licence still opens the app on its own. <c>exp</c> caps <c>until</c>.</summary>
    public bool IsUsable(DateTimeOffset now) => now < UsableUntil && (Expires is not { } exp || now < exp);

    /// <param name="publicKeySpki">DER SPKI of the server's ECDSA P-256 key.</param>
    /// <param name="device">This computer's <see cref="DeviceHash"/>; the licence only opens it.</param>
    /// <exception cref="LicenseException">The token is malformed, forged, for another computer, or past <c>until</c>.</exception>
    public static License Verify(string token, byte[] publicKeySpki, string device, string platform = "windows", DateTimeOffset? now = null)
    {
        var parts = (token ?? "").Split('.');
        // A null token is treated as empty, so it splits into one part. Exactly three parts with
        // the lt1 prefix are required, and an empty part decodes to an empty array that fails at a
        // later step.
        if (parts.Length != 3 || parts[0] != "lt1" || Base64Url(parts[1]) is not { } payload || Base64Url(parts[2]) is not { } signature)
            throw new LicenseException(LicenseProblem.Untrusted);
        // The signature covers the prefix and payload exactly as received, and it is checked
        // before parsing, so unsigned JSON never reaches Read.
        if (!Signed(publicKeySpki, Encoding.UTF8.GetBytes(parts[0] + '.' + parts[1]), signature))
            throw new LicenseException(LicenseProblem.Untrusted);
        var read = Read(token, payload) ?? throw new LicenseException(LicenseProblem.Untrusted);
        // The caller's device is lowercased to match DeviceHash's hex output. The platform must
        // match exactly, case included.
        if (read.Device != (device ?? "").ToLowerInvariant() || read.Platform != platform) throw new LicenseException(LicenseProblem.FromAnotherDevice);
        // Only until and exp are enforced here, so a licence past chk still verifies; callers use
        // NeedsCheck for that.
        if (!read.IsUsable(now ?? DateTimeOffset.UtcNow)) throw new LicenseException(LicenseProblem.Expired);
        return read;
    }

    /// <summary>SHA-256 of the computer's stable id under a fixed domain prefix, as lowercase hex.</summary>
    public static string DeviceHash(string hardwareId)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("listentranslate-device-v1|" + hardwareId)));

    private static bool Signed(byte[] spki, byte[] data, byte[] signature)
    {
        // A P1363 P-256 signature is always 64 bytes, 32 for r and 32 for s. Any other length, or
        // a null or empty key, fails before the crypto API is used.
        if (spki is not { Length: > 0 } || signature.Length != 64) return false;
        try
        {
            using var key = ECDsa.Create();
            // read must equal the key's length, so trailing bytes are refused, and KeySize 256
            // refuses keys of other sizes.
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            return read == spki.Length && key.KeySize == 256 && key.VerifyData(data, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }    // a key or signature of the wrong size is a forgery, not a bug
    }

    private static License? Read(string token, byte[] payload)
    {
        try
        {
            using var json = JsonDocument.Parse(payload);
            var root = json.RootElement;
            // The version must be the integer 1, and every required field must be present. Any
            // miss returns null, which Verify reports as Untrusted.
            if (root.ValueKind != JsonValueKind.Object || JsonFields.Child(root, "v") is not { ValueKind: JsonValueKind.Number } v || !v.TryGetInt32(out var version) || version != 1) return null;
            if (JsonFields.String(root, "lid") is not { } id || JsonFields.String(root, "hint") is not { } hint
                || JsonFields.String(root, "dev") is not { } device || JsonFields.String(root, "plt") is not { } platform) return null;
            if (Seconds(JsonFields.Child(root, "iat")) is not { } issued || Seconds(JsonFields.Child(root, "chk")) is not { } checkAfter
                || Seconds(JsonFields.Child(root, "until")) is not { } usableUntil) return null;
            // `exp` is optional in the signed data; absent means no shared cap, not an error.
            DateTimeOffset? expires = null;
            var exp = JsonFields.Child(root, "exp");
            // A present, non-null exp that is not valid seconds rejects the payload. An absent or
            // null exp leaves expires null, so only until limits use.
            if (exp.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null && Seconds(exp) is not { } at) return null;
            else if (Seconds(exp) is { } cap) expires = cap;
            return new License(token, id, hint, device, platform, issued, checkAfter, usableUntil, expires);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Fractional seconds are kept. A non-number, or a value outside the fixed bounds, gives null,
    /// so Read refuses the payload instead of building a date.
    /// </summary>
    private static DateTimeOffset? Seconds(JsonElement value)
        => value.ValueKind is JsonValueKind.Number && value.TryGetDouble(out var s) && s is >= -62_135_596_800 and <= 253_402_300_799 ? DateTimeOffset.UnixEpoch.AddSeconds(s) : null;

    private static byte[]? Base64Url(string text)
    {
        // Both the URL-safe and the standard alphabets are accepted. '=' padding and any other
        // character return null.
        if (text.Any(x => char.IsAsciiLetterOrDigit(x) is false && x is not ('-' or '_' or '+' or '/'))) return null;
        var s = text.Replace('-', '+').Replace('_', '/');
        // Padding is rebuilt from the length: 22 characters get (4 - 2) % 4 = 2 '='. 21 characters
        // get 3, which is not valid base64 and returns null.
        try { return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)); }
        catch (FormatException) { return null; }
    }
}
