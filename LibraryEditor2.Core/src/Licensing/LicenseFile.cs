using System.Security.Cryptography;
using System.Text;

namespace LibraryEditor2.Core.Licensing;

/// <summary>
/// A parsed license file (Key=Value lines plus an ECDSA P-256 signature).
/// The signed bytes are a canonical rebuild, so the parsed Dictionary order does not matter.
/// </summary>
public sealed class LicenseFile
{
    public const string ProgramName = "LibraryEditor2";
    public const string Extension = ".lic";

    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? Signature { get; set; }

    public string Get(string key) => Fields.TryGetValue(key, out var v) ? v : "";

    // Normalizes the key to its canonical spelling (known key) or the trimmed original (unknown key).
    // An empty value removes the key; the spelling of an existing key is kept.
    public void Set(string key, string value)
    {
        key = KnownKeys.FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) ?? key.Trim();
        var normalized = (value ?? "").Trim().Normalize(NormalizationForm.FormC);
        if (normalized.Length == 0)
            Fields.Remove(key);
        else
            Fields[key] = normalized;
    }

    public string Program => Get("Program");
    public string LicenseType => Get("LicenseType");
    public string Company => Get("Company");
    public string User => Get("User");
    public bool IsCompany => LicenseType.Equals("Company", StringComparison.OrdinalIgnoreCase);
    public DateTime? Issued => ParseDate(Get("Issued"));
    public DateTime? Expires => ParseDate(Get("Expires"));
    public string Id => Get("Id");

    // Canonical field order of the signature; all other fields follow, ordered by their
    // upper-invariant spelling (independent of the host culture).
    public static readonly string[] KnownKeys =
        { "Program", "LicenseType", "Company", "User", "Issued", "Expires", "MaxVersion", "Id" };

    /// <summary>Short status text: who the license belongs to.</summary>
    public string TitleText => IsCompany ? $"Company license {Company}" : $"User license {User}";

    public static DateTime? ParseDate(string s) =>
        DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    public static LicenseFile Parse(string text)
    {
        var lic = new LicenseFile();
        // Normalize NFC before the split, so that line breaks are normalized on the composed text.
        var lines = text.Normalize(NormalizationForm.FormC).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line[0] is '#' or ';') continue; // comment
            var eq = line.IndexOf('=');
            if (eq <= 0)
                throw new FormatException($"Not a Key=Value line: '{line}'");
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (key.Equals("Signature", StringComparison.OrdinalIgnoreCase))
                lic.Signature = value;
            else
            // A duplicate key would let the last value silently replace the first one.
            if (lic.Fields.ContainsKey(key))
                throw new FormatException($"Duplicate key '{key}'.");
            else
                lic.Set(key, value);
        }
        return lic;
    }

    public static LicenseFile Load(byte[] bytes) => Parse(LicenseText.Decode(bytes));
    public static LicenseFile Load(string path) => Load(File.ReadAllBytes(path));

    /// <summary>Fields in canonical form - the exact text the signature refers to.</summary>
    public string Canonical()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var k in KnownKeys)
            if (Fields.TryGetValue(k, out var v)) sb.Append(k).Append('=').Append(v).Append('\n');
        foreach (var k in Fields.Keys.Where(k => !KnownKeys.Contains(k, StringComparer.OrdinalIgnoreCase))
                     .OrderBy(k => k.ToUpperInvariant(), StringComparer.Ordinal))
            sb.Append(k).Append('=').Append(Fields[k]).Append('\n');
        return sb.ToString();
    }

    /// <summary>Signs the canonical fields (SHA-256).</summary>
    public void Sign(ECDsa key) =>
        Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Canonical()), HashAlgorithmName.SHA256));

    public bool Verify(string publicKeyBase64)
    {
        if (string.IsNullOrEmpty(Signature)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(Canonical()), Convert.FromBase64String(Signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) // bad base64 / bad key
        {
            return false;
        }
    }

    /// <summary>Signature + type + intended program + name + expiry: null = valid, otherwise the reason.</summary>
    public string? Validate(DateTime today, string? publicKeyBase64 = null)
    {
        if (!Verify(publicKeyBase64 ?? LicenseKeys.PublicKey))
            return "The license file is not valid (signature mismatch: the file was changed or is not a Lanraren license).";
        if (!Program.Equals(ProgramName, StringComparison.OrdinalIgnoreCase))
            return $"This license is for '{Program}', not {ProgramName}.";
        if (!IsCompany && !LicenseType.Equals("User", StringComparison.OrdinalIgnoreCase))
            return $"Unknown license type '{LicenseType}'.";
        if (IsCompany && Company.Length == 0 || !IsCompany && User.Length == 0)
            return $"The license has no {(IsCompany ? "company" : "user")} name.";
        if (Expires is { } e && today.Date > e.Date)
            return $"The license expired on {e:yyyy-MM-dd}.";
        // Note: Issued is not checked, so a future Issued never makes a valid license inactive.
        return null;
    }

    /// <summary>The file text: comment header, canonical fields and the signature line.</summary>
    public string ToText() => "# Library Editor 2 license - Lanraren BV, www.obmetor.eu\n# Do not edit: any change to a value invalidates the signature.\n"
                               + Canonical() + "Signature=" + Signature + "\n";

    /// <summary>Readable field list ("Key: Value" lines) without the signature.</summary>
    public string Describe() => string.Join("\n", Canonical().TrimEnd('\n').Split('\n').Select(l => l.Replace("=", ": ")));
}
