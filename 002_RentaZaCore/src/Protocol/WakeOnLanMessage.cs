namespace RentaZa.Core.Protocol;

/// <summary>
/// Wake-on-LAN isteği — Manager tarafından gönderilir, aktif ajan belirtilen
/// cihazı uyandırmaya çalışır.
///
/// Tasarım notu — Mesajda IP alanı yoktur; agent yalnızca MAC alır ve magic
/// paketi <c>255.255.255.255</c> üzerinden yerel ağa gönderir. Böylece bir
/// Manager isteği paketi herhangi bir IP'ye yönlendiremez ve agent bir
/// "proxy broadcast" yüzeyine dönüşmez.
/// </summary>
public sealed record WakeOnLanMessage
{
    /// <summary>Uyandırılacak cihazın MAC adresi (örn "AA:BB:CC:DD:EE:FF").</summary>
    public string MacAddress { get; init; } = "";
}
