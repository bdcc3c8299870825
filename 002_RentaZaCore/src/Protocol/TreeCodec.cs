using System.Text.Json;

namespace RentaZa.Core.Protocol;

/// <summary>
/// /connections yanıtındaki ağaç listelerini JsonElement'ten okur; ad ve alan adları büyük/küçük
/// harf duyarsızdır.
/// </summary>
public static class TreeCodec
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>root[ad] dizi değilse (yoksa) boş liste döner.</summary>
    public static List<ConnGroup> ListeCoz(JsonElement root, string ad)
    {
        if (root.ValueKind != JsonValueKind.Object) return new();
        foreach (var p in root.EnumerateObject())
            if (string.Equals(p.Name, ad, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Array)
                return p.Value.Deserialize<List<ConnGroup>>(Web) ?? new();
        return new();
    }
}
