// Stand-in for the IRP certificate server's configuration and user store: the domains it serves
// (capabilities, protocol version, renewal days, IRP port) and their users (password, profile
// fields, QR salt), read from the plain data file beside this program (see irpserver.data).
using System.Security.Cryptography;
using System.Text;

namespace IrpServer;

/// <summary>One line of the data file: "kind name: key=value; key=value".</summary>
public sealed class Entry(string name, Dictionary<string, string> fields)
{
    public string Name => name;
    public string this[string key] => fields.GetValueOrDefault(key);
}

public sealed class ServerData
{
    public Entry Server { get; private set; } = new("", new());
    public List<Entry> Domains { get; } = new();
    public Dictionary<string, Entry> Users { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static ServerData Load(string path)
    {
        var data = new ServerData();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var colon = line.IndexOf(':');
            var head = (colon < 0 ? line : line[..colon]).Split(' ', 2, StringSplitOptions.TrimEntries);
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in colon < 0 ? [] : line[(colon + 1)..].Split(';'))
            {
                var eq = part.IndexOf('=');
                if (eq > 0) fields[part[..eq].Trim()] = part[(eq + 1)..].Trim();
            }
            var entry = new Entry(head.Length > 1 ? head[1] : "", fields);
            switch (head[0])
            {
                case "server": data.Server = entry; break;
                case "domain": data.Domains.Add(entry); break;
                case "user": data.Users[entry.Name] = entry; break;
                default: throw new FormatException($"{path}: unknown line '{raw}'");
            }
        }
        return data;
    }

    public int Port(string key, int fallback) => int.TryParse(Server[key], out var p) ? p : fallback;

    public Entry Domain(string name) =>
        Domains.FirstOrDefault(d => d.Name.Equals(name?.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));

    /// <summary>The user of that id whose e-mail domain is the given domain, or null.</summary>
    public Entry User(string id, Entry domain) =>
        id != null && Users.TryGetValue(id, out var u) &&
        u.Name.EndsWith("@" + domain.Name, StringComparison.OrdinalIgnoreCase) ? u : null;

    public static string[] Caps(Entry domain) =>
        (domain["caps"] ?? "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);

    public static bool HasCap(Entry domain, string cap) => Caps(domain).Contains(cap, StringComparer.OrdinalIgnoreCase);

    /// <summary>Protocol 1.0 (or lower): the server keeps archives under the session's Client_Key.</summary>
    public static bool Legacy(Entry domain) => Version.Parse(domain["version"] ?? "1.0").CompareTo(new Version(1, 0, 0)) <= 0;

    /// <summary>The QR code of a user with a QR salt: "Base64(salt)-Base64(id)".</summary>
    public static string QrCode(Entry user) =>
        user["qrsalt"] == null ? null : user["qrsalt"] + "-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(user.Name));

    /// <summary>The password a QR login derives: PBKDF2-SHA256(id, salt, 64000) hex, first and last 24 digits.</summary>
    public static string QrPassword(Entry user)
    {
        if (user["qrsalt"] == null) return null;
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.ASCII.GetBytes(user.Name), Convert.FromBase64String(user["qrsalt"]),
            64000, HashAlgorithmName.SHA256, 32);
        var hex = Convert.ToHexString(key).ToLowerInvariant();
        return hex[..24] + hex[40..];
    }
}
