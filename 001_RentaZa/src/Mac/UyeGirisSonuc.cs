/*
 * Holds three strings together in one immutable record.
 */
namespace RentaZa.Mac
{

    /// <summary>
    /// Two instances are equal when Email, Ad and Token all match.
    /// </summary>
    public sealed record UyeGirisSonuc(string Email, string Ad, string Token);

}
