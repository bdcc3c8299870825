namespace RentaZa.Core.Protocol;

/// <summary>Hello ile hub'a bildirilen bağlantı rolü.</summary>
public enum ClientRole
{
    Console,
    Agent,
    Support,
}
