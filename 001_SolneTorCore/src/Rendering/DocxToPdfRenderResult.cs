using System.Collections.Generic;

namespace SolneTor.Core.Rendering;

/// <summary>
/// Rendering sonucu: üretilmiş PDF içeriği ve (olduğunda) render engine'den gelen uyarılar.
/// </summary>
/// <param name="Content">Üretilmiş PDF byte dizisi.</param>
/// <param name="PageCount">Sonuç PDF'inin sayfa sayısı.</param>
/// <param name="Warnings">Render engine'den gelen uyarı/bilgi mesajları; yoksa boş.</param>
public sealed record DocxToPdfRenderResult(
    byte[] Content,
    int PageCount,
    IReadOnlyList<string> Warnings);
