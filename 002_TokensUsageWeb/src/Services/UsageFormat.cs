using System.Globalization;
using Microsoft.Extensions.Localization;

namespace TokensUsage.Web.Services;

/// <summary>
/// Formata e localiza os valores que aparecem na interface, sempre na cultura atual: símbolo e
/// posição do dólar, quantidades compactas de tokens, percentuais, datas no fuso de quem abre o
/// painel e pluralização das palavras.
/// </summary>
public sealed class UsageFormat(IStringLocalizer<SharedResource> localizer)
{
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    private readonly IStringLocalizer<SharedResource> localizer = localizer;

    /// <summary>Valor monetário em USD, já com adaptação ao espaço disponível.</summary>
    /// <remarks>
    /// Zero e valores a partir de um centavo saem com dois decimais. Abaixo de um centavo entram
    /// quatro decimais, para que o gasto pequeno não suma, e abaixo de 0,0001 o texto vira
    /// <c>&lt; 0,0001</c>.
    /// </remarks>
    public string Usd(decimal value)
    {
        var symbol = localizer["UsdPrefix"].Value;
        var negative = value < 0 ? "-" : "";
        var abs = Math.Abs(value);

        // Values from a cent upward round away from zero to two places, so 0.005 is kept out of
        // this branch and never shows as 0.00; 1.005 becomes 1.01.
        if (abs == 0 || abs >= 0.01m) return $"{negative}{symbol}{Math.Round(abs, 2, MidpointRounding.AwayFromZero):N2}";
        // Anything under 0.0001 collapses to one fixed text with no sign, so -0.00005 and 0.00005
        // read the same.
        return abs < 0.0001m
            ? $"< {symbol}{0.0001m:N4}"
            : $"{negative}{symbol}{Math.Round(abs, 4, MidpointRounding.AwayFromZero):N4}";
    }

    /// <summary>
    /// Preço unitário em USD, por milhão de tokens, com dois a quatro decimais para que preços
    /// pequenos continuem legíveis.
    /// </summary>
    public string Rate(decimal value) =>
        localizer["UsdPrefix"].Value + value.ToString("#,##0.00##", Culture);

    /// <summary>
    /// Quantidade de tokens em forma compacta: até 999 exatos, daí um decimal com sufixo
    /// (<c>1,2 k</c>, <c>3,4 M</c>, <c>5,6 B</c>). O limiar de cada sufixo é 999,95 da grandeza
    /// anterior, para que o arredondamento não produza <c>1000,0 k</c> em vez de passar para
    /// milhões.
    /// </summary>
    public string Tokens(long value)
    {
        // Widened to decimal before Math.Abs, because Math.Abs on long.MinValue would overflow.
        var magnitude = Math.Abs((decimal)value);
        decimal scale;
        string word;

        if (magnitude < 1_000m)
        {
            return value.ToString("N0", Culture);
        }

        // 999,950 divided by 1,000 would round to 1,000.0 at one decimal, so from there the value
        // moves up a suffix: 999,949 shows 999.9 k, 999,950 shows 1.0 M.
        if (magnitude < 999_950m)
        {
            (scale, word) = (1_000m, "CompactThousand");
        }
        else if (magnitude < 999_950_000m)
        {
            (scale, word) = (1_000_000m, "CompactMillion");
        }
        else
        {
            (scale, word) = (1_000_000_000m, "CompactBillion");
        }

        // The signed value is divided, not the magnitude, so negatives keep their minus sign;
        // billions have no higher suffix and can exceed 999.9.
        return ((decimal)value / scale).ToString("N1", Culture) + localizer[word].Value;
    }

    /// <summary>
    /// Forma longa e exata, para reforço visual por tooltip; a forma compacta fica na célula,
    /// onde a largura aperta.
    /// </summary>
    public string TokensFull(long value) => value.ToString("N0", Culture);

    /// <summary>Percentual; o que fica abaixo de 0,5% e arredondaria para zero mostra "&lt;1%".</summary>
    public string Percent(decimal ratio)
    {
        // P0 multiplies by 100 and rounds, so 0.004 would print 0%; that range shows the localized
        // form of 1% after a less-than sign. Zero and negatives skip this rule.
        return ratio > 0 && ratio < 0.005m ? "<" + 0.01m.ToString("P0", Culture) : ratio.ToString("P0", Culture);
    }

    /// <summary>Data de calendário no formato curto da cultura atual.</summary>
    public string Date(DateOnly value) => value.ToString("d", Culture);

    /// <summary>Instante convertido para o fuso de quem abre, no formato curto de data e hora.</summary>
    public string DateTime(DateTimeOffset value) => value.ToLocalTime().ToString("g", Culture);

    /// <summary>
    /// Rótulo curto do dia no eixo do gráfico, formato vindo da chave <c>ChartDayFormat</c> para que
    /// cada cultura ordene dia e mês do jeito dela.
    /// </summary>
    public string ChartDay(DateOnly value) => value.ToString(localizer["ChartDayFormat"].Value, Culture);

    /// <summary>
    /// Palavra do número na chave de recursos <c>{baseKey}_One</c> quando a contagem é 1 e
    /// <c>{baseKey}_Other</c> nos demais casos. A contagem formatada pela cultura vai como primeiro
    /// argumento, seguida dos argumentos extras.
    /// </summary>
    public string Plural(string baseKey, long count, params object[] args)
        => localizer[baseKey + (count == 1 ? "_One" : "_Other"), [Int(count), .. args]].Value;

    /// <summary>
    /// Versão do binário em sua forma curta, sem o metadado de build que vem depois do <c>+</c>.
    /// </summary>
    public static string ShortVersion(string version)
    {
        var cut = version.IndexOf('+');
        // A plus sign at position 0 leaves the string whole, so a version made only of build
        // metadata is never cut to empty.
        return cut > 0 ? version[..cut] : version;
    }

    public string Int(long value) => value.ToString("N0", Culture);

    /// <summary>Multiplicador: 6 vira <c>×6,0</c>.</summary>
    public string Multiplier(decimal value) => "×" + value.ToString("0.0##", Culture);
}
