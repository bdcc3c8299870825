/*
 * Plays a recording in real time, reading it through RecordingReader. Each frame is decoded with
 * H264Decoder, converted from NV12 to BGRA and written into a WriteableBitmap on the UI
 * dispatcher. Play starts a cancellable loop that advances the shared _currentIndex. Pause and
 * closing the window cancel that loop through _playCts. A slider drag stops the loop and moves
 * _currentIndex to a keyframe, then playback restarts from that keyframe.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using RentaZa.Core.Recording;
using RentaZa.Media;

namespace RentaZa.Panel;

/// <summary>
/// .mlrec dosyasını BİLGİSAYARDA oynatır: RecordingReader dosyayı okur → H264Decoder ile kare kare çözer →
/// WriteableBitmap'e basar.
///
/// Oynatma zamanlaması: her kare, oynatmanın başladığı andan (TickCount64) itibaren geçen süreye göre,
/// ilk karenin zamanı baz alınarak beklenir.
/// Seek: önce keyframe'e atlanır, oradan normal oynatmaya devam edilir.
/// </summary>
public partial class RecordingPlayerWindow : Window
{
    private readonly RecordingReader _reader;
    private H264Decoder? _decoder;
    private WriteableBitmap? _canvas;
    private CancellationTokenSource? _playCts;
    private int _currentIndex; // Index içindeki bir sonraki oynatılacak karenin indeksi.
    private bool _playing;
    private bool _seekDragging;

    public RecordingPlayerWindow(string path)
    {
        InitializeComponent();
        FlowDirection = Loc.Flow;
        lblTitle.Text = System.IO.Path.GetFileNameWithoutExtension(path);
        _reader = RecordingReader.Open(path);
        // The floor of 1 keeps the slider range non-empty when the recording has zero duration.
        sliderSeek.Maximum = Math.Max(1, _reader.Duration.TotalMilliseconds);
        lblDuration.Text = FormatTime(_reader.Duration);
        Loaded += (_, _) => Play(); // Pencere açılınca otomatik başlayalım.
        Closed += (_, _) =>
        {
            StopPlayback();
            _decoder?.Dispose();
            _reader.Dispose();
        };
    }

    private void OnTogglePlay(object sender, RoutedEventArgs e)
    {
        if (_playing) Pause();
        else Play();
    }

    private void Play()
    {
        // The early return stops a second loop from starting while one is already running, and
        // makes an empty recording a no-op.
        if (_playing || _reader.Index.Count == 0) return;
        if (_currentIndex >= _reader.Index.Count) _currentIndex = 0; // Sona gelip durduysa başa sar.
        _playing = true;
        btnPlay.Content = "⏸";
        // Each run gets its own token source, so cancelling an old loop never affects a new one;
        // the loop handles its own exceptions, so the task is not awaited.
        _playCts = new CancellationTokenSource();
        _ = PlayLoopAsync(_playCts.Token);
    }

    private void Pause()
    {
        _playing = false;
        btnPlay.Content = "▶";
        StopPlayback();
    }

    private void StopPlayback()
    {
        // Errors from Cancel are ignored so that pausing or closing always goes on to clear the
        // field.
        try { _playCts?.Cancel(); } catch { }
        _playCts = null;
    }

    private async Task PlayLoopAsync(CancellationToken ct)
    {
        try
        {
            var baseRealMs = Environment.TickCount64;
            // The resume frame's timestamp becomes media time zero, so playback after a seek
            // starts immediately instead of waiting from the file's start.
            var baseMediaMs = _currentIndex < _reader.Index.Count ? _reader.Index[_currentIndex].RelativeMs : 0;

            while (!ct.IsCancellationRequested && _currentIndex < _reader.Index.Count)
            {
                var entry = _reader.Index[_currentIndex];
                // Example: resuming at a frame with RelativeMs 5000 at tick T, a frame at 5400 is
                // shown at T+400.
                var targetRealMs = baseRealMs + (entry.RelativeMs - baseMediaMs);
                long waitMs;
                while ((waitMs = targetRealMs - Environment.TickCount64) > 0)
                    await Task.Delay((int)Math.Min(waitMs, 250), ct); // ≤250 ms parçalar — ct.Cancel() hızlı tepki versin.

                DecodeAndRender(entry);
                // The index moves on even when decoding failed, so a bad frame is skipped rather
                // than retried forever.
                _currentIndex++;

                var relMs = entry.RelativeMs;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!_seekDragging) sliderSeek.Value = relMs;
                    lblElapsed.Text = FormatTime(TimeSpan.FromMilliseconds(relMs));
                });
            }
        }
        catch (OperationCanceledException) { /* normal — kullanıcı duraklattı/kapattı */ }
        catch (Exception ex) { Console.WriteLine("Oynatma hatası: " + ex.Message); }

        // This is reached without cancellation only when the index ran past the last frame; a
        // paused run leaves the button to Pause.
        if (!ct.IsCancellationRequested)
        {
            // Dosya sonu: butonu "oynat" haline getir (yeniden Play()'e basılırsa baştan gider).
            await Dispatcher.InvokeAsync(() =>
            {
                _playing = false;
                btnPlay.Content = "▶";
            });
        }
    }

    private void DecodeAndRender(RecordingReader.FrameEntry entry)
    {
        byte[] data;
        try { data = _reader.ReadFrame(entry); }
        catch { return; }

        // A new decoder is created whenever the frame size differs from the current decoder's
        // size.
        if (_decoder == null || _decoder.Width != entry.Width || _decoder.Height != entry.Height)
        {
            _decoder?.Dispose();
            try { _decoder = new H264Decoder(entry.Width, entry.Height); }
            catch { _decoder = null; return; }
        }

        List<DecodedFrame>? decoded;
        try { decoded = _decoder.Decode(data); }
        catch { return; }

        int outW = entry.Width, outH = entry.Height;
        foreach (var f in decoded)
        {
            // Dekoderin hizalanmış (en fazla 15 piksel daha geniş) karesi kabul edilir; hedef boyuta kırpılarak BGRA'ya çevrilir.
            if (f.Width >= outW && f.Width < outW + 16 && f.Height >= outH && f.Nv12.Length >= (long)f.Width * f.Height * 3 / 2)
            {
                // A fresh buffer is used for every frame because rendering happens later on the
                // dispatcher, and a shared buffer could be overwritten first.
                var bgra = new byte[outW * outH * 4];
                ColorConvert.Nv12ToBgraCroppedInto(f.Nv12, f.Width, f.Height, outW, outH, bgra);
                Dispatcher.BeginInvoke(new Action(() => RenderBgra(bgra, outW, outH)));
            }
        }
    }

    private void RenderBgra(byte[] bgra, int w, int h)
    {
        // The bitmap is rebuilt and rebound to the image only when the output size changes.
        if (_canvas == null || _canvas.PixelWidth != w || _canvas.PixelHeight != h)
        {
            _canvas = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            img.Source = _canvas;
        }
        _canvas.WritePixels(new Int32Rect(0, 0, w, h), bgra, w * 4, 0, 0);
    }

    /// <summary>
    /// Example: 125 seconds gives "02:05", and 3900 seconds gives "1:05:00".
    /// </summary>
    private static string FormatTime(TimeSpan t) => t.Hours > 0 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");

    private void OnSeekDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        _seekDragging = true;
        // Stopping the loop keeps it from advancing frames during the drag; clearing _playing lets
        // Play in the drag-completed handler start again.
        if (_playing) StopPlayback();
        _playing = false;
    }

    private void OnSeekDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _seekDragging = false;
        var target = TimeSpan.FromMilliseconds(sliderSeek.Value);
        _currentIndex = _reader.FindKeyframeIndex(target); // Keyframe'den başlayalım — decoder önceki karelere ihtiyaç duymadan çözebilsin.
        if (_currentIndex < _reader.Index.Count) DecodeAndRender(_reader.Index[_currentIndex]); // Sliderın konumu için ilk kareyi anında göster.
        Play();
    }
}
