namespace RentaZa.Core.Wire;

/// <summary>Bir çerçevenin kanalı: hub kontrolü ya da oturum (eş) trafiği.</summary>
public enum Channel : byte
{
    Control = 0,
    Peer = 1,
}
