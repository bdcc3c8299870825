namespace RentaZa.Panel;

/// <summary>Windows kabuğundan sürükle-bırak işleri için günlük kancası; ConsoleClient ilk örnekte bağlar.</summary>
public static class ShellDrop
{
    public static Action<string>? Log { get; set; }
}
