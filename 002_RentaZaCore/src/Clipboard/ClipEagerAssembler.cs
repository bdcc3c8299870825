using System;
using System.Collections.Generic;
using RentaZa.Core.Protocol;

namespace RentaZa.Core.Clipboard
{
    /// <summary>Eager ClipData parçalarını birleştirir; veri tamamlanınca Ready ile bildirir.</summary>
    public sealed class ClipEagerAssembler
    {
        public event Action<ClipboardAnnounceMessage, byte[]?>? Ready;

        private ClipboardAnnounceMessage? _ann;
        private System.Guid _clipId;
        /// <summary>
        /// Remembers the last finished clip, so repeated announces or late chunks for it are
        /// ignored and do not start a new buffer.
        /// </summary>
        private System.Guid _tamamlananClipId;
        private byte[]? _buf;
        // Tampona yazılmış [bas,bit) aralıkları.
        private readonly List<(long bas, long bit)> _araliklar = new();

        // Veri parçaları Announce'tan ÖNCE gelebilir: erken gelenler tutulur; Announce gelince
        // tampona oturtulur. clipId uyuşmazsa/sınır aşılırsa temizlenir.
        private readonly List<(long offset, byte[] veri)> _erkenParcalar = new();
        private Guid _erkenClipId = Guid.Empty;
        private long _erkenToplamBayt;

        public void OnAnnounce(ClipboardAnnounceMessage ann)
        {
            // An announce whose ClipId does not parse is dropped silently.
            if (!Guid.TryParse(ann.ClipId, out var id)) return;
            // Boş pano yeni bir olaydır: clipId tüketilir, aynı duyurunun tekrarları yok sayılır.
            if (ann.DataSize <= 0)
            {
                if (id == _tamamlananClipId) return;
                _tamamlananClipId = id;
                // O anki kısmi/erken tampon boşaltılır; sonraki panoya eski veri karışmaz.
                SifirlaAktif();
                TemizleErken();
                Ready?.Invoke(ann, null);
                return;
            }
            // An oversized announce is dropped without raising Ready. Early chunks for it are
            // discarded, so they cannot grow without limit.
            if (ann.DataSize > ClipboardSync.MaxEagerBytes)
            {
                SifirlaAktif();
                if (id == _erkenClipId) TemizleErken();
                return;
            }

            // Announce aynı ClipId ile tekrar edebilir; aynı clipId ve aynı DataSize için
            // önceden oturmuş parçalar korunur.
            if (id == _tamamlananClipId) return;
            if (_ann != null && _buf != null && id == _clipId && _buf.Length == ann.DataSize) return;

            _ann = ann; _clipId = id;
            // The cast is safe because DataSize has already been checked to be at most
            // MaxEagerBytes.
            _buf = new byte[(int)ann.DataSize];
            _araliklar.Clear();

            if (id == _erkenClipId && _erkenParcalar.Count > 0)
            {
                // Early chunks that fall outside the announced size are dropped by ParcaYaz.
                foreach (var (ofs, veri) in _erkenParcalar) ParcaYaz(ofs, veri);
                TemizleErken();
                TamamlandiysaBildir();
            }
            else
                TemizleErken();
        }

        /// <summary>Eager clip data parçası (index == -1). Gereksiz paketler tüketilir, akış bozulmaz.</summary>
        public bool OnData(Guid clipId, int index, long offset, ReadOnlyMemory<byte> data)
        {
            // Returns false only for chunks that are not eager. Everything else counts as handled,
            // even when it is dropped.
            if (index != -1) return false;
            if (clipId == Guid.Empty || clipId == _tamamlananClipId) return true;   // ClipId sözleşmesi (Empty = boş pano)

            if (_ann == null || _buf == null || clipId != _clipId)
            {
                // Erken gelen (Announce henüz gelmedi): tut — Announce'ta oturtulacak.
                if (offset >= 0 && data.Length > 0 && offset + data.Length <= ClipboardSync.MaxEagerBytes)
                {
                    if (_erkenClipId != clipId) { TemizleErken(); _erkenClipId = clipId; }
                    // A chunk that would push the held total past MaxEagerBytes is dropped, not
                    // truncated.
                    if (_erkenToplamBayt + data.Length <= ClipboardSync.MaxEagerBytes)
                    {
                        _erkenParcalar.Add((offset, data.ToArray()));
                        _erkenToplamBayt += data.Length;
                    }
                }
                return true;
            }
            ParcaYaz(offset, data.Span);
            TamamlandiysaBildir();
            return true;
        }

        /// <summary>Parçayı tampona oturtur ve örtüşen/bitişik aralıkları birleştirir.</summary>
        private void ParcaYaz(long offset, ReadOnlySpan<byte> veri)
        {
            if (_buf == null || veri.IsEmpty) return;
            // Chunks that do not fit inside the announced size are ignored without any error.
            if (offset < 0 || offset + veri.Length > _buf.Length) return;
            veri.CopyTo(_buf.AsSpan((int)offset));

            AralikEkle(_araliklar, offset, offset + veri.Length);
        }

        /// <summary>Bitişik/örtüşen [bas,bit) aralığını sıralı listeye işler (birleştirir).</summary>
        private static void AralikEkle(List<(long bas, long bit)> araliklar, long bas, long bit)
        {
            if (bit <= bas) return;
            int i = 0;
            while (i < araliklar.Count && araliklar[i].bit < bas) i++;
            while (i < araliklar.Count && araliklar[i].bas <= bit)
            {
                bas = Math.Min(bas, araliklar[i].bas);
                bit = Math.Max(bit, araliklar[i].bit);
                araliklar.RemoveAt(i);
            }
            araliklar.Insert(i, (bas, bit));
        }

        private void TamamlandiysaBildir()
        {
            if (_ann == null || _buf == null) return;
            // Tek, bitişik aralık [0,DataSize) oluştuğunda tampon eksiksiz demektir.
            if (_araliklar.Count == 1 && _araliklar[0].bas == 0 && _araliklar[0].bit == _buf.Length)
            {
                var ann = _ann; var data = _buf;
                _tamamlananClipId = _clipId;
                // State is cleared before Ready is invoked, so a handler that feeds in new data
                // starts from a clean assembler.
                SifirlaAktif();
                Ready?.Invoke(ann, data);
            }
        }

        private void SifirlaAktif() { _ann = null; _buf = null; _araliklar.Clear(); }
        private void TemizleErken() { _erkenClipId = Guid.Empty; _erkenParcalar.Clear(); _erkenToplamBayt = 0; }
    }
}
