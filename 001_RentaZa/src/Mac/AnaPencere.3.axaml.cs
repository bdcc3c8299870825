using Avalonia.Controls;

namespace RentaZa.Mac;

public partial class AnaPencere : Window
{
}
