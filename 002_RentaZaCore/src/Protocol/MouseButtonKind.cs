namespace RentaZa.Core.Protocol;

public enum MouseButtonKind
{
    Left,
    Right,
    Middle,
    X1,
    X2,
}
