namespace GarteVia.Core.Updates;

/// <summary>
/// ネットワークから受け取る封筒。<see cref="Manifest"/> は中身が JSON の文字列で、
/// 署名はその UTF-8 に対して取る。署名は JSON を字句単位へ
/// 正規化して取るのは改行・空白の違いで署名が変わるのでやらない。
/// </summary>
public sealed record UpdateEnvelope(int Format, string KeyId, string Manifest, string Signature);
