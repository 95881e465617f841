namespace TokensUsage.Web.Services;

/// <summary>
/// Ventana del calendario de actividad entre Start y End (ambos incluidos), dispuesta en columnas de una
/// semana con siete filas cada una.
/// </summary>
public sealed record ActivityWindow(DateOnly Start, DateOnly End)
{
    /// <summary>
    /// Both ends are counted: Start equal to End gives 1 day.
    /// </summary>
    public int Days => End.DayNumber - Start.DayNumber + 1;

    // Una semana incompleta al final cuenta como columna entera.
    public int Weeks => (Days + 6) / 7;

    /// <summary>
    /// Rows are consecutive days within a week column; cells past End in the last column still
    /// return dates after End.
    /// </summary>
    public DateOnly CellDate(int week, int row) => Start.AddDays(week * 7 + row);
}
