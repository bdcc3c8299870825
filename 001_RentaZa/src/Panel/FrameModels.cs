/*
 * Immutable records carrying a session's frame payloads: FrameData holds a positioned rectangle
 * with JPEG bytes, and VideoFrameData holds a width-by-height BGRA buffer. Record equality
 * compares the byte arrays by reference.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Buffers.Binary;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using RentaZa.Core;
using RentaZa.Core.Protocol;
using RentaZa.Media;

namespace RentaZa.Panel;

public sealed record FrameData(Guid SessionId, int X, int Y, int W, int H, byte[] Jpeg);
public sealed record VideoFrameData(Guid SessionId, int Width, int Height, byte[] Bgra);
