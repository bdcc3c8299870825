namespace RentaZa.Core.Wire.Nat;

/// <summary>NAT eşleme davranışı. Dış keşif sunucusu olmadığından ölçülmez.</summary>
public enum NatEsleme
{
    Bilinmiyor,
}
