namespace TokensUsage.Web.Components;

/// <summary>
/// Um ponto do gráfico: o rótulo do tooltip, o rótulo curto do eixo horizontal, o valor e o
/// texto já formatado do valor.
/// </summary>
public sealed record ChartPoint(string Label, string AxisLabel, decimal Value, string ValueText);
