/*
 * Answers one file request from the peer by reading the requested byte range of a captured local
 * file and passing it to send as ClipData packets of at most ChunkSize bytes. Each packet is
 * tagged with the clip id, the file index and its own file offset. Once the ClipId parses, the
 * request always ends with one empty packet carrying its Offset, even when it is rejected or an
 * exception is thrown.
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
    /// <summary>
    /// Karşı taraftan gelen dosya isteklerini yakalanan panonun yerel dosyalarından
    /// chunk'lı (lazy) olarak sunar; her isteğin sonunda boş bir bitiş parçası gönderir.
    /// </summary>
    public static class ClipFileServer
    {
        public static async Task ServeAsync(ClipRequestMessage req, ClipboardCapture? capture,
            Func<byte[], Task> send, CancellationToken ct = default, Action<int, long, int>? progress = null)
        {
            // Without a parseable id no packet can be built, so nothing is sent, not even the end
            // packet.
            if (!Guid.TryParse(req.ClipId, out var id)) return;
            try
            {
                // The capture must still be the announced clip, and the index must fit both
                // LocalPaths and Files and must not name a directory; any mismatch is answered
                // with the end packet alone.
                if (capture == null || capture.Announce.ClipId != req.ClipId
                    || req.Index < 0 || req.Index >= capture.LocalPaths.Length
                    || req.Index >= capture.Announce.Files.Count
                    || capture.Announce.Files[req.Index].IsDirectory
                    || req.Offset < 0 || req.Length <= 0)
                { await SonParcaGonder(); return; }

                string path = capture.LocalPaths[req.Index];
                await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Clamps the read to the file's end: a 1 MiB request at offset 200 KiB of a 300
                // KiB file reads 100 KiB; an offset past the end gives 0, so only the end packet
                // goes out.
                long kalan = Math.Min(req.Length, Math.Max(0, fs.Length - req.Offset));
                fs.Position = req.Offset;
                byte[] buf = new byte[ClipboardSync.ChunkSize];
                while (kalan > 0 && !ct.IsCancellationRequested)
                {
                    int n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, kalan)), ct);
                    if (n <= 0) break;
                    // fs.Position - n is where this chunk began in the file.
                    await send(RentaZa.Core.Wire.Codec.EncodeClipData(id, req.Index, fs.Position - n, buf.AsSpan(0, n)));
                    try { progress?.Invoke(req.Index, fs.Position - n, n); } catch { }
                    kalan -= n;
                }
                await SonParcaGonder();
            }
            catch
            { try { await SonParcaGonder(); } catch { } }
            Task SonParcaGonder() => send(RentaZa.Core.Wire.Codec.EncodeClipData(id, req.Index, req.Offset, ReadOnlySpan<byte>.Empty));
        }
    }
}
