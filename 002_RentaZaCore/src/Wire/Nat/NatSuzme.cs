namespace RentaZa.Core.Wire.Nat;

/// <summary>NAT süzme davranışı. Dış keşif sunucusu olmadığından ölçülmez.</summary>
public enum NatSuzme
{
    Bilinmiyor,
}
