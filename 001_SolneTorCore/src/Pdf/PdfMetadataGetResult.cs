using System;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Metadatos extraídos de un documento PDF.
/// </summary>
/// <param name="Title">Título del documento, o null si no está definido.</param>
/// <param name="Author">Autor del documento, o null si no está definido.</param>
/// <param name="Subject">Asunto del documento, o null si no está definido.</param>
/// <param name="Keywords">Palabras clave del documento, o null si no está definido.</param>
/// <param name="Creator">Aplicación creadora del documento, o null si no está definido.</param>
/// <param name="CreationDate">Fecha de creación del documento.</param>
/// <param name="ModificationDate">Fecha de última modificación del documento.</param>
/// <param name="PageCount">Número total de páginas del documento.</param>
public sealed record PdfMetadataGetResult(
    string? Title,
    string? Author,
    string? Subject,
    string? Keywords,
    string? Creator,
    DateTime CreationDate,
    DateTime ModificationDate,
    int PageCount);
