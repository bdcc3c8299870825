using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RentaZa.Agent.Recording;

namespace RentaZa.Panel;

/// <summary>
/// Panelden "Kayıtlarım" menüsü: <see cref="SessionRecorder.BaseDirectory"/> altındaki tarih klasörlerinden tarih (en yeni üstte,
/// varsayılan seçili olan) listesi üretir; her satır seçilince o güne ait .mlrec dosyaları sağdaki tabloda listelenir (saat
/// dosya adından, ve boyut). Çift tık / "İzle" = <see cref="RecordingPlayerWindow"/>.
/// </summary>
public partial class RecordingsWindow : Window
{
    private sealed class FileRow
    {
        public string FullPath { get; init; } = "";
        public string TimeText { get; init; } = "";
        public string SizeText { get; init; } = "";
    }

    private readonly ObservableCollection<FileRow> _files = new();

    public RecordingsWindow()
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        lstFiles.ItemsSource = _files;
        Loaded += (_, _) => LoadDates();
    }

    private void LoadDates()
    {
        lstDates.Items.Clear();
        // A missing base folder and a folder with no date folders both just show the empty label.
        if (!Directory.Exists(SessionRecorder.BaseDirectory))
        {
            lblEmpty.Visibility = Visibility.Visible;
            return;
        }
        // Newest-first holds only if folder names sort as plain strings in date order.
        var dates = Directory.GetDirectories(SessionRecorder.BaseDirectory)
            .Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n))
            .OrderByDescending(n => n)
            .ToList();
        if (dates.Count == 0)
        {
            lblEmpty.Visibility = Visibility.Visible;
            return;
        }
        lblEmpty.Visibility = Visibility.Collapsed;
        foreach (var d in dates) lstDates.Items.Add(d!);
        // Setting this raises SelectionChanged, which fills the file table.
        lstDates.SelectedIndex = 0; // En yeni kaydın olduğu tarih (listemiz descending) default olarak seçilsin.
    }

    private void OnDateSelected(object sender, SelectionChangedEventArgs e)
    {
        _files.Clear();
        // With nothing selected, for example right after the list was cleared, the table stays
        // empty.
        if (lstDates.SelectedItem is not string date) return;
        var dir = Path.Combine(SessionRecorder.BaseDirectory, date);
        if (!Directory.Exists(dir)) return;
        // All files share one folder, so sorting full paths sorts by name, latest time first.
        foreach (var file in Directory.GetFiles(dir, "*.mlrec").OrderByDescending(f => f))
        {
            var fi = new FileInfo(file);
            var name = Path.GetFileNameWithoutExtension(file);
            // Dosya adında "_" ile başlayan bir sonek varsa, zaman kolonunda yalnızca öncesi gösterilir.
            var underscore = name.IndexOf('_');
            // With no underscore, or one at the very start, the whole name is shown and dashes are
            // kept.
            if (underscore > 0) name = name[..underscore].Replace('-', ':'); // "10-05-33" → "10:05:33" — daha okunaklı.
            _files.Add(new FileRow { FullPath = file, TimeText = name, SizeText = FormatSize(fi.Length) });
        }
    }

    private static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double v = bytes;
        var i = 0;
        // Example: 1,572,864 bytes gives "1.5 MB"; sizes beyond GB stay in GB.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    private void OnFileDoubleClick(object sender, MouseButtonEventArgs e) => PlaySelected();
    private void OnPlayClick(object sender, RoutedEventArgs e) => PlaySelected();

    private void PlaySelected()
    {
        if (lstFiles.SelectedItem is not FileRow row) return;
        // RecordingReader.Open runs in the player's constructor, so a file that cannot be opened
        // ends up here as a warning.
        try { new RecordingPlayerWindow(row.FullPath) { Owner = this }.Show(); }
        catch (Exception ex) { Bildirim.Uyari(this, ex.Message); }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (lstFiles.SelectedItem is not FileRow row) return;
        if (!Prompt.Onayla(this, Loc.T("Menu_MyRecordings"), Loc.T("Msg_ConfirmDeleteRecording"), Loc.T("Btn_Delete"), true)) return;
        try { File.Delete(row.FullPath); }
        catch { /* kilitli/başka programca kullanılıyorsa boşver — liste yine de yenilensin */ }
        // Re-reads the folder, so a file that could not be deleted still appears; the event args
        // are not used.
        OnDateSelected(sender, null!);
    }
}
