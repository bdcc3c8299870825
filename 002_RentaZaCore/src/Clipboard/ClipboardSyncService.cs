/*
 * Holds the clipboard-sync size limits and shared helpers: an optional logging hook, chunked
 * sending of eager data, and Deflate compression with a size-bounded decompressor.
 * ClipboardCapture bundles an announcement with its eager bytes and its local file paths, whose
 * indices ClipFileServer matches against Announce.Files.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RentaZa.Core.Wire;
using RentaZa.Core.Clipboard;
using RentaZa.Core.Protocol;

namespace RentaZa.Core.Clipboard
{
    public static class ClipboardSync
    {
        public static Action<string>? Log;
        internal static void L(string mesaj)
        {
            // Reading the delegate once means a concurrent reset to null cannot cause a null call;
            // exceptions from the log sink are swallowed.
            var l = Log;
            if (l == null) return;
            try { l(mesaj); } catch { }
        }

        public const long MaterializeCap = 1024L * 1024 * 1024;
        public const int InlineTextMax = 512 * 1024;
        /// <summary>
        /// Limits are in bytes: 48 MiB also caps the early chunks ClipEagerAssembler buffers, and
        /// 64 KiB sets the packet size and the read-buffer size.
        /// </summary>
        public const int MaxEagerBytes = 48 * 1024 * 1024;
        public const int MaxRawDibBytes = 128 * 1024 * 1024;
        public const int ChunkSize = 64 * 1024;
        public const int PullBlockSize = 512 * 1024;
        public const int MaxFileEntries = 20000;

        // ===================== Gönderici: eager veriyi parça parça gönder =====================
        /// <summary>Eager veriyi ChunkSize'lık parçalar halinde gönderir.</summary>
        public static async Task SendEagerAsync(Guid clipId, byte[] data, Func<byte[], Task> send, CancellationToken ct = default)
        {
            // For example, 150,000 bytes go out as three packets at offsets 0, 65536 and 131072
            // carrying 65536, 65536 and 18928 bytes, all with index -1. Empty data sends nothing,
            // and cancellation is checked only between packets.
            int offset = 0;
            while (offset < data.Length && !ct.IsCancellationRequested)
            {
                int n = Math.Min(ChunkSize, data.Length - offset);
                await send(RentaZa.Core.Wire.Codec.EncodeClipData(clipId, -1, offset, data.AsSpan(offset, n)));
                offset += ChunkSize;
            }
        }

        // ===================== Sıkıştırma =====================
        public static byte[] Deflate(byte[] raw)
        {
            using MemoryStream o = new MemoryStream();
            // leaveOpen keeps o usable after the DeflateStream is disposed; disposing flushes the
            // final compressed block before ToArray reads it.
            using (DeflateStream ds = new DeflateStream(o, CompressionLevel.Fastest, true))
                ds.Write(raw, 0, raw.Length);
            return o.ToArray();
        }
        /// <summary>Çıktı maxBytes'ı aşarsa veya hata olursa null — açma fazla bayt tüketmeden durur.</summary>
        public static byte[]? TryInflate(byte[] compressed, int maxBytes)
        {
            try
            {
                using MemoryStream i = new MemoryStream(compressed);
                using DeflateStream ds = new DeflateStream(i, CompressionMode.Decompress);
                using MemoryStream o = new MemoryStream();
                byte[] buf = new byte[ChunkSize];
                int n;
                while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                {
                    o.Write(buf, 0, n);
                    // Checked after each write, so at most maxBytes plus one ChunkSize is buffered
                    // before giving up; corrupt input throws inside the loop and also yields null.
                    if (o.Length > maxBytes) return null;
                }
                return o.ToArray();
            }
            catch { return null; }
        }
    }

    // ===================== Yakalanan pano: duyuru, eager veri ve yerel yollar =====================
    public sealed record ClipboardCapture
    {
        public required ClipboardAnnounceMessage Announce { get; init; }
        public byte[]? EagerData { get; init; }
        public string[] LocalPaths { get; init; } = Array.Empty<string>();
    }
}
