namespace SolneTor.Core.Envelope;

/// <summary>Входной файл: имя и байты.</summary>
public sealed record FileInput(string FileName, byte[] Content);
