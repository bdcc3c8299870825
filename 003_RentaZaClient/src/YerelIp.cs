/*
 * Collects the machine's IPv4 addresses from network interfaces that are up and are neither
 * loopback nor tunnel, skipping loopback addresses and duplicates, in enumeration order; Birincil
 * simply takes the first one. If enumeration throws, the addresses gathered so far are returned,
 * possibly none, in which case Birincil returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RentaZa.Client;

public static class YerelIp
{
    /// <summary>Bu makinenin dogrudan baglanilabilecek IPv4 adresi (varsa).</summary>
    public static string Birincil()
    {
        return Hepsi().FirstOrDefault();
    }

    /// <summary>Aktif, loopback ve tunnel olmayan arayuzlerin IPv4 adresleri.</summary>
    public static List<string> Hepsi()
    {
        var sonuc = new List<string>();
        try
        {
            foreach (var arayuz in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (arayuz.OperationalStatus != OperationalStatus.Up) continue;
                if (arayuz.NetworkInterfaceType is NetworkInterfaceType.Loopback
                    or NetworkInterfaceType.Tunnel) continue;
                foreach (var ua in arayuz.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ua.Address)) continue;
                    var ip = ua.Address.ToString();
                    // An address that appears on two interfaces is listed once, at its first
                    // position.
                    if (!sonuc.Contains(ip)) sonuc.Add(ip);
                }
            }
        }
        catch { /* ag durumu alinamadi */ }
        return sonuc;
    }
}
