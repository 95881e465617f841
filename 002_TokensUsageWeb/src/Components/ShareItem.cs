namespace TokensUsage.Web.Components;

/// <summary>
/// Fatia de uma distribuição de participação: rótulo, texto do valor, fração 0..1 e o texto
/// da fração, já formatados para a cultura atual.
/// </summary>
public sealed record ShareItem(string Label, string ValueText, decimal Share, string ShareText);
