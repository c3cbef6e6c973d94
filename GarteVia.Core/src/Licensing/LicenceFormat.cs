using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// Turns a payload and a signature into the key a buyer pastes, and back – and says whether a key
/// looks wrong before it's worth going any further with it.
/// </summary>
/// <remarks>
/// <para>
/// Encoding and decoding sit next to each other: <see cref="EncodePayload"/> and
/// <see cref="DecodePayload"/> are exact inverses, as are <see cref="ToText"/> and
/// <see cref="FromText"/>. Change the layout, change <see cref="LicencePayload.FormatVersion"/>.
/// </para>
/// <para>
/// <see cref="LooksLikeEmail"/> is wording, not verification: it only says whether something the
/// buyer typed is shaped like an address.
/// </para>
/// </remarks>
public static class LicenceFormat
{
    /// <summary>The payload's fixed length in bytes; see <see cref="EncodePayload"/> for the layout.</summary>
    public const int PayloadLength = 22;

    /// <summary>ECDSA P-256 <c>r‖s</c> signature length in bytes.</summary>
    public const int SignatureLength = 64;

    /// <summary>The whole licence blob in bytes – payload then signature.</summary>
    public const int TotalLength = PayloadLength + SignatureLength;

    /// <summary>
    /// The bit people recognise a key by, and what <see cref="FromText"/> looks for at the start.
    /// </summary>
    public const string Prefix = "CT1-";

    /// <summary>48 bits, all of them set – the widest id the layout can carry.</summary>
    public const ulong MaxLicenceId = 0xFFFF_FFFF_FFFFuL;

    /// <summary>
    /// Base32 digits with the ones that read as letters dropped (<c>I</c>, <c>L</c>, <c>O</c>,
    /// <c>U</c>); none of them is ever emitted.
    /// </summary>
    /// <remarks>
    /// Decoding remaps <c>I</c> and <c>L</c> to <c>1</c> and <c>O</c> to <c>0</c>, which is what
    /// lets a key typed by hand survive – but only those. <c>U</c> is never translated: it is not
    /// in the alphabet, so a key containing it is rejected like any other stray character.
    /// </remarks>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The fixed, <c>NUL</c>-terminated tag put in front of everything that gets signed or hashed.
    /// </summary>
    private static ReadOnlySpan<byte> DomainTag => "GarteVia.Licence.v1\0"u8;

    // ────────────────────────────────────────────────── binary layout ─

    /// <summary>
    /// Start of time for the date fields. Two bytes carry the number of days since here.
    /// </summary>
    public static readonly DateOnly Epoch = new(2026, 1, 1);

    /// <summary>
    /// <c>ver(1) gen(1) ed(1) id(6) issued(2) expires(2) maxMajor(1) hash(8)</c>, all big-endian.
    /// A zero expiry field is the same thing as no expiry date at all.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="p"/> carries an id, hash or expiry the layout has no room for.</exception>
    public static byte[] EncodePayload(LicencePayload p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // The id must fit the six bytes at 3..8 and the hash must fill exactly the eight bytes at
        // 14..21. Anything else would be silently truncated or would overrun the fixed 22-byte
        // layout.
        if (p.LicenceId > MaxLicenceId || p.LicenseeHash.Length != 8)
        {
            throw new ArgumentException("Licence ID must fit 48 bits and the licensee hash must be 8 bytes.", nameof(p));
        }

        // The fixed length is what lets DecodePayload and SignedData slice by position without any
        // length prefix.
        var output = new byte[PayloadLength];
        output[0] = LicencePayload.FormatVersion;
        output[1] = p.Generation;
        output[2] = (byte)p.Edition;

        // Big-endian, most significant byte first; the 48-bit id fills the 6 bytes at 3..8.
        for (int i = 0; i < 6; i++)
        {
            // The shift for byte i is 8 * (5 - i), so i = 0 takes bits 40..47 and i = 5 takes bits
            // 0..7. Bits above 48 were already rejected.
            output[3 + i] = (byte)(p.LicenceId >> 8 * (5 - i));
        }

        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(9), Days(p.Issued));
        // Days throws for dates before the epoch or more than 65535 days after it. This applies to
        // both the issue and the expiry field.
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(11), p.Expires is { } d ? Days(d) : (ushort)0);

        // Zero is the wire form of "no expiry", so an expiry on the epoch itself can't be represented.
        if (p.Expires is { } e && Days(e) == 0)
        {
            // This is reached only after the buffer is filled, but the throw means the partly
            // written array is never returned.
            throw new ArgumentException("An expiry date must be after 2026-01-01.", nameof(p));
        }

        output[13] = p.MaxMajorVersion;
        p.LicenseeHash.CopyTo(output, 14);
        return output;
    }

    /// <summary>
    /// Reads back a payload <see cref="EncodePayload"/> produced.
    /// </summary>
    /// <returns>
    /// The payload, or <c>null</c> when the blob is too short, in a format this build doesn't
    /// know, or names an edition it can't place.
    /// </returns>
    public static LicencePayload? DecodePayload(ReadOnlySpan<byte> b)
    {
        // A payload with an unknown version or edition byte is rejected here rather than mapped.
        // Extra bytes past 22, such as an appended signature, are allowed and ignored.
        if (b.Length < PayloadLength || b[0] != LicencePayload.FormatVersion || !LicenceEditions.IsKnown(b[2]))
        {
            return null;
        }

        // This rebuilds the big-endian id as the inverse of the encoder loop. Six bytes give at
        // most MaxLicenceId.
        ulong id = 0;
        for (int i = 0; i < 6; i++)
        {
            id = (id << 8) | b[3 + i];
        }

        // Zero means no expiry, mirroring EncodePayload. Any nonzero value n becomes Epoch plus n
        // days.
        int expires = BinaryPrimitives.ReadUInt16BigEndian(b[11..]);
        return new LicencePayload(
            b[1], (LicenceEdition)b[2], id,
            Epoch.AddDays(BinaryPrimitives.ReadUInt16BigEndian(b[9..])),
            expires == 0 ? null : Epoch.AddDays(expires),
            b[13], b.Slice(14, 8).ToArray());
    }

    // ────────────────────────────────────────────────── signing data ─

    /// <summary>
    /// What <see cref="ECDsa.SignData(byte[], HashAlgorithmName, DSASignatureFormat)"/> actually
    /// signs: a fixed tag, then the payload.
    /// </summary>
    /// <remarks>
    /// The tag is explicit, <c>NUL</c>-terminated ASCII, rather than a property of the payload
    /// encoding, so a signature over a licence can't also check out as one over some other thing.
    /// </remarks>
    public static byte[] SignedData(ReadOnlySpan<byte> payload)
    {
        ReadOnlySpan<byte> tag = DomainTag;
        // Only the first 22 bytes are signed, so a whole blob can be passed and the signature tail
        // is ignored. A span shorter than PayloadLength throws.
        var payloadSlice = payload[..PayloadLength];
        var buf = new byte[tag.Length + payloadSlice.Length];
        int pos = 0;
        tag.CopyTo(buf.AsSpan(pos, tag.Length)); pos += tag.Length;
        payloadSlice.CopyTo(buf.AsSpan(pos, payloadSlice.Length)); pos += payloadSlice.Length;
        return buf;
    }

    /// <summary>
    /// Encodes and signs a payload (SHA-256, fixed-field <c>r‖s</c>), returning the payload
    /// followed by the signature.
    /// </summary>
    public static byte[] Sign(LicencePayload payload, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        var encoded = EncodePayload(payload);
        // P1363 output is always 64 bytes for P-256. That keeps TotalLength fixed, which
        // FromBase32 depends on.
        var signature = privateKey.SignData(SignedData(encoded), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var buf = new byte[encoded.Length + signature.Length];
        int pos = 0;
        encoded.CopyTo(buf.AsSpan(pos, encoded.Length)); pos += encoded.Length;
        signature.CopyTo(buf.AsSpan(pos, signature.Length)); pos += signature.Length;
        return buf;
    }

    /// <summary>
    /// Normalizes an email to the form that gets hashed: trimmed, Unicode form C, lowercased
    /// (invariant).
    /// </summary>
    /// <param name="email">Raw email string (whatever the buyer typed/pasted).</param>
    /// <returns>Normalized form suitable for <see cref="EmailHash"/>.</returns>
    public static string NormalizeEmail(string email)
    {
        ArgumentNullException.ThrowIfNull(email);
        // Every hash and mask goes through this, so changing any step here changes the fingerprint
        // of every existing key.
        return email.Trim().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// The 8-byte licensee binding: first 8 bytes of SHA-256 over a domain-tagged normalized
    /// email. Pure and deterministic for the same input.
    /// </summary>
    /// <param name="email">The raw email address that was typed (it is normalized first).</param>
    /// <returns>8 deterministic bytes.</returns>
    public static byte[] EmailHash(string email)
    {
        ReadOnlySpan<byte> tag = DomainTag;
        var norm = Encoding.UTF8.GetBytes(NormalizeEmail(email));
        var buf = new byte[tag.Length + norm.Length];
        int pos = 0;
        tag.CopyTo(buf.AsSpan(pos, tag.Length)); pos += tag.Length;
        norm.CopyTo(buf.AsSpan(pos, norm.Length)); pos += norm.Length;
        // The same domain tag as SignedData is used, so an email hash can't be confused with data
        // from another context. Only 8 of the 32 digest bytes are kept, to fit the payload.
        return SHA256.HashData(buf)[..8];
    }

    /// <summary>
    /// Sanity check on email (local@domain.tld, no spaces), done on the normalized form.
    /// Coarse-validate only.
    /// </summary>
    public static bool LooksLikeEmail(string email)
    {
        var normalized = NormalizeEmail(email);
        int at = normalized.IndexOf('@', StringComparison.Ordinal);
        // at > 0 requires a non-empty local part, and the LastIndexOf check requires a single '@'.
        // The dot must come at least one character after the '@', so "a@.b" fails.
        return at > 0
               && at == normalized.LastIndexOf('@')
               && normalized.IndexOf('.', at) > at + 1
               && !normalized.EndsWith('.')
               && !normalized.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// The id as buyers quote it: twelve uppercase hex digits in three groups.
    /// </summary>
    public static string FormatLicenceId(ulong id) =>
        $"{id.ToString("X12", System.Globalization.CultureInfo.InvariantCulture).Substring(0, 4)}-{id.ToString("X12", System.Globalization.CultureInfo.InvariantCulture).Substring(4, 4)}-{id.ToString("X12", System.Globalization.CultureInfo.InvariantCulture).Substring(8)}";

    /// <summary>
    /// <c>j***@example.com</c> – the first character of the normalized address, then the domain.
    /// </summary>
    /// <returns><c>"***"</c> when there's no local part to begin with.</returns>
    public static string MaskEmail(string email)
    {
        string n = NormalizeEmail(email);
        int at = n.IndexOf('@', StringComparison.Ordinal);
        // Masking uses the normalized form, so an address typed in upper case still shows
        // lowercased here.
        return at > 0 ? n[0] + "***" + n[at..] : "***";
    }

    // ────────────────────────────────────────────────── text form ─

    /// <summary>
    /// The paper form of a licence: <see cref="Prefix"/>, then the blob in dash-separated groups.
    /// </summary>
    /// <remarks>
    /// Six-character groups of Crockford-style Base32 without padding – 138 digits for a whole
    /// licence, which prints better than Base64 over email.
    /// </remarks>
    public static string ToText(ReadOnlySpan<byte> raw)
    {
        string s = Base32(raw);
        var output = new StringBuilder(Prefix);

        // 86 bytes become 138 digits, which gives 23 groups of six with no short final group.
        for (int i = 0; i < s.Length; i += 6)
        {
            if (i > 0)
            {
                output.Append('-');
            }

            // The Math.Min only matters for blobs whose digit count isn't a multiple of six.
            output.Append(s.AsSpan(i, Math.Min(6, s.Length - i)));
        }
        return output.ToString();
    }

    /// <summary>
    /// The inverse of <see cref="ToText"/>, tolerant of what a buyer does to one on the way in:
    /// <c>ct1-</c> lowercase, no dashes at all, extra spaces, wrapped onto another line.
    /// </summary>
    /// <returns>
    /// The raw blob, or <c>null</c> when this isn't a licence key at all (no <c>CT1</c> prefix) or
    /// the digits don't spell a whole licence. Verifying the signature is the caller's job – this
    /// only says the shape is right.
    /// </returns>
    public static byte[]? FromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var sb = new StringBuilder();
        foreach (char ch in text)
        {
            // Stripping dashes and whitespace before the prefix check is what lets "ct1 -"
            // variants and line-wrapped keys match "CT1".
            if (ch != '-' && !char.IsWhiteSpace(ch))
            {
                sb.Append(char.ToUpperInvariant(ch));
            }
        }
        var normalized = sb.ToString();
        // The dash of the prefix was already stripped above, so only these three characters remain
        // to compare.
        const string EnoughPrefixChars = "CT1";
        if (!normalized.StartsWith(EnoughPrefixChars, StringComparison.Ordinal))
        {
            return null;
        }
        return FromBase32(normalized[EnoughPrefixChars.Length..]);
    }

    private static string Base32(ReadOnlySpan<byte> data)
    {
        // Round up: each 5 bits is one digit, e.g. 86 bytes is 688 bits, which is 138 digits.
        var output = new StringBuilder((data.Length * 8 + 4) / 5);
        int acc = 0, bits = 0;
        foreach (byte x in data)
        {
            acc = (acc << 8) | x; bits += 8;
            while (bits >= 5)
            {
                output.Append(Alphabet[(acc >> (bits - 5)) & 0x1F]); bits -= 5;
            }
        }
        if (bits > 0)
        {
            // The last partial group is left-aligned and padded with zero bits. FromBase32
            // requires those bits to be zero.
            output.Append(Alphabet[(acc << (5 - bits)) & 0x1F]);
        }

        return output.ToString();
    }

    private static byte[]? FromBase32(string s)
    {
        // (86 * 8 + 4) / 5 = 138. Any other length, such as a truncated paste, is rejected before
        // decoding.
        const int WholeTextLength = (TotalLength * 8 + 4) / 5;
        if (s.Length != WholeTextLength)
        {
            return null;
        }

        var output = new byte[TotalLength];
        int acc = 0, bits = 0, len = 0;
        foreach (char raw in s)
        {
            // Input is already upper case from FromText, so only the capital look-alikes need
            // remapping.
            char ch = raw is 'I' or 'L' ? '1' : raw == 'O' ? '0' : raw;
            int v = Alphabet.IndexOf(ch, StringComparison.Ordinal);
            if (v < 0)
            {
                return null;
            }

            // Masking to 12 bits is enough because at most 7 pending bits plus 5 new ones are ever
            // held.
            acc = ((acc << 5) | v) & 0xFFF; bits += 5;
            if (bits >= 8)
            {
                // The array is sized to exactly 86 bytes. With 138 digits, 690 bits, this fills
                // all 86 and leaves 2 padding bits.
                output[len++] = (byte)(acc >> (bits - 8)); bits -= 8;
            }
        }
        // The padding bits left over after the last whole byte are always zero in a key that was
        // written out by ToText; anything else means the digits were altered.
        if (bits > 0 && (acc & ((1 << bits) - 1)) != 0)
        {
            return null;
        }

        return output;
    }

    private static ushort Days(DateOnly d)
    {
        int n = d.DayNumber - Epoch.DayNumber;
        // Sixteen bits of days cover the epoch plus 65535 days. Dates outside that range throw
        // rather than wrap.
        return n is >= 0 and <= ushort.MaxValue ? (ushort)n : throw new ArgumentOutOfRangeException(nameof(d), "Date out of range.");
    }
}
