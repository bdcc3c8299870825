namespace RentaZa.Core.Wire;

/// <summary>
/// Çözülmüş bir ClipData parçası. FileIndex −1 eager veridir, ≥0 dosya sırasıdır; boş Bytes
/// isteğin sonunu bildirir.
/// </summary>
public readonly record struct ClipDataChunk(Guid Id, int FileIndex, long Offset, ReadOnlyMemory<byte> Bytes);
