using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace RentaZa.Panel;

/// <summary>
/// XAML'de dil-duyarlı metin: <c>&lt;TextBlock Text="{panel:Tr Ctl_Start}"/&gt;</c>
/// → <see cref="Loc.Instance"/>"[Ctl_Start]" indexer'ına tek yönlü bağlanır.
/// </summary>
public sealed class Tr : MarkupExtension
{
    public string Key { get; set; } = "";

    public Tr() { }
    public Tr(string key) => Key = key;

    /// <summary>
    /// Returns the binding's own value, so the target gets a live one-way binding to the
    /// Loc.Instance indexer rather than a fixed string.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding("[" + Key + "]")
        {
            Source = Loc.Instance,
            Mode = BindingMode.OneWay,
        }.ProvideValue(serviceProvider);
}
