/*
 * Serves the account list and the partial account update as JSON endpoints. The GET path loads
 * every account record and the current account-to-data-source links, groups the source ids per
 * account, and turns each record into an item through ToItem. The PATCH path checks the content
 * type, walks the JSON object field by field and returns a 400 problem at the first invalid field.
 * It then pairs the weekly reset day and minute into one update and hands the repository null for
 * each absent field. After a successful update it re-reads the links, so the response has the same
 * item shape as the list.
 */
using System.Text.Json;
using TokensUsage.Contracts;
using TokensUsage.Probe.Collection;
using TokensUsage.Probe.Features.Common;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Accounts;

/// <summary>
/// Endpoints da página /accounts: a listagem e a edição parcial (apelido, plano e reinício
/// semanal).
/// </summary>
internal static class AccountEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("api/accounts", ListAsync);
        app.MapMethods("api/accounts/{id}", new[] { HttpMethods.Patch }, UpdateAsync);
    }

    private static async Task<IResult> ListAsync(
        AccountRepository accounts, CancellationToken ct)
    {
        IReadOnlyList<AccountRecord> records = await accounts.GetAllAsync(ct);
        IReadOnlyList<AccountLink> links = await accounts.GetCurrentLinksAsync(ct);
        // A lookup yields an empty sequence for a missing key, so an account with no current links
        // gets an empty id list instead of an error.
        ILookup<long, long> sourcesByAccount = links.ToLookup(l => l.AccountId, l => l.DataSourceId);

        List<AccountItem> items = records
            .Select(r =>
            {
                List<long> dataSourceIds = new();
                // Sorting makes the id order independent of link order: links to sources 7 and 3
                // give [3, 7].
                dataSourceIds.AddRange(sourcesByAccount[r.Id].Order());
                return ToItem(r, dataSourceIds);
            })
            .ToList();

        return TypedResults.Ok(new AccountListResponse(items));
    }

    private static async Task<IResult> UpdateAsync(
        long id, HttpContext http, AccountRepository accounts, CancellationToken ct)
    {
        // This is checked before the body is read, so a non-JSON request gets 415 and never
        // reaches the parser.
        if (!http.Request.HasJsonContentType())
        {
            return TypedResults.Problem(
                "Envie o corpo como JSON (Content-Type: application/json).",
                statusCode: StatusCodes.Status415UnsupportedMediaType,
                title: "Tipo de conteúdo não suportado");
        }

        // O corpo é lido antes de validar o recurso: um corpo malformado recebe o mesmo 400.
        string? label = null;
        string? plan = null;
        int? weeklyResetDay = null;
        int? weeklyResetMinute = null;
        bool clearWeeklyReset = false;
        // Counts the changes that will be sent: label and plan count once each, and the weekly
        // reset pair counts once after pairing is checked.
        int specified = 0;
        try
        {
            // Corpo ausente ou vazio (ParseAsync lança JsonException, tratada abaixo) ou
            // qualquer valor que não seja objeto JSON (array, escalar): o contrato é um objeto,
            // então ambos viram o mesmo 400, nunca a exceção do EnumerateObject.
            using JsonDocument body = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            if (body.RootElement.ValueKind != JsonValueKind.Object)
            {
                return InvalidBody();
            }
            // Campos fora do contrato são rejeitados. Duplicatas do mesmo nome repetem a
            // validação, então o último prevalece.
            foreach (JsonProperty property in body.RootElement.EnumerateObject())
            {
                if (!IsKnownProperty(property))
                {
                    return InvalidBody();
                }
                // Because of this skip, {"weeklyResetDay": null, "weeklyResetMinute": 300} leaves
                // only the minute set, and the pairing check below rejects it.
                if (property.Value.ValueKind == JsonValueKind.Null)
                {
                    // Null conta como ausente: label e plan não aceitam limpeza, e zerar o
                    // reinício semanal é pelo booleano próprio.
                    continue;
                }
                if (property.NameEquals("label"))
                {
                    // The assignment inside the condition both reads the string and stores it. A
                    // later duplicate "label" overwrites an earlier one.
                    if (property.Value.ValueKind != JsonValueKind.String
                        || (label = property.Value.GetString()) is null
                        || !DataSourceLabels.IsValid(label))
                    {
                        return InvalidLabel();
                    }
                    specified++;
                    continue;
                }
                if (property.NameEquals("plan"))
                {
                    if (property.Value.ValueKind != JsonValueKind.String
                        || (plan = property.Value.GetString()) is null
                        || !AccountPlans.IsValidText(plan))
                    {
                        return InvalidPlan();
                    }
                    specified++;
                    continue;
                }
                if (property.NameEquals("weeklyResetDay"))
                {
                    // TryGetInt32 rejects fractions such as 1.5 and numbers outside the int range,
                    // so only whole days 0 to 6 pass.
                    if (property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetInt32(out int day) || day is < 0 or > 6)
                    {
                        return InvalidWeeklyReset();
                    }
                    weeklyResetDay = day;
                    continue;
                }
                if (property.NameEquals("weeklyResetMinute"))
                {
                    // 1439 is 23 × 60 + 59, the last minute of a day.
                    if (property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetInt32(out int minute) || minute is < 0 or > 1439)
                    {
                        return InvalidWeeklyReset();
                    }
                    weeklyResetMinute = minute;
                    continue;
                }
                if (property.NameEquals("clearWeeklyReset"))
                {
                    // An explicit false is accepted but changes nothing, so a body of only
                    // {"clearWeeklyReset": false} ends with specified at 0 and gets 400.
                    if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    {
                        return InvalidWeeklyReset();
                    }
                    clearWeeklyReset = property.Value.GetBoolean();
                }
            }
        }
        catch (JsonException)
        {
            // Reached for malformed JSON and for an empty body.
            return InvalidBody();
        }

        // O reinício semanal é o par dia/hora: informar um sem o outro é 400 de novo.
        if ((weeklyResetDay is null) != (weeklyResetMinute is null)
            || (clearWeeklyReset && weeklyResetDay is not null))
        {
            // Rejects a day without a minute (or the reverse), and also clearWeeklyReset true sent
            // together with a day and minute.
            return InvalidWeeklyReset();
        }

        WeeklyResetUpdate? weeklyReset = null;
        if (clearWeeklyReset)
        {
            // A WeeklyResetUpdate with both values null means clear. A null weeklyReset means
            // leave the stored values untouched.
            weeklyReset = new WeeklyResetUpdate(null, null);
            specified++;
        }
        else if (weeklyResetDay is not null)
        {
            weeklyReset = new WeeklyResetUpdate(weeklyResetDay, weeklyResetMinute);
            specified++;
        }

        // An empty object, or one with only null or false values, has nothing to update.
        if (specified == 0)
        {
            return InvalidBody();
        }

        AccountRecord? updated = await accounts.UpdateAsync(id, label, plan, weeklyReset, ct);
        // A null result from the repository is answered as 404.
        if (updated is null)
        {
            return ApiProblems.NotFound("Conta não encontrada", "A conta informada não existe.");
        }
        // Re-reads every current link and filters in memory for this account, sorting the ids as
        // the list endpoint does.
        IReadOnlyList<AccountLink> links = await accounts.GetCurrentLinksAsync(ct);
        List<long> dataSourceIds = new();
        dataSourceIds.AddRange(links.Where(l => l.AccountId == updated.Id).Select(l => l.DataSourceId).Order());
        return TypedResults.Ok(ToItem(updated, dataSourceIds));
    }

    /// <summary>Monta o item a partir do registro da conta e das fontes atreladas a ela.</summary>
    private static AccountItem ToItem(AccountRecord record, IReadOnlyList<long> dataSourceIds)
    {
        // FromText turns any stored text outside the contract into Unknown. For example
        // "pro_INFERRED" becomes Unknown, and HasFiveHourLimit then gives null instead of failing
        // the response.
        AccountPlan plan = AccountPlans.FromText(record.Plan);
        return new AccountItem(
            record.Id,
            record.Label,
            plan,
            AccountPlans.HasFiveHourLimit(plan),
            dataSourceIds,
            record.WeeklyResetDay,
            record.WeeklyResetMinute);
    }

    /// <summary>
    /// Campos aceitos pelo <c>PATCH /api/accounts/{id}</c>: label, plan, weeklyResetDay,
    /// weeklyResetMinute e clearWeeklyReset.
    /// </summary>
    private static bool IsKnownProperty(JsonProperty property)
        => property.NameEquals("label") || property.NameEquals("plan")
            || property.NameEquals("weeklyResetDay") || property.NameEquals("weeklyResetMinute")
            || property.NameEquals("clearWeeklyReset");

    /// <summary>
    /// Also used for a non-object root, an unknown field and a body with no change, so these cases
    /// share one message.
    /// </summary>
    private static IResult InvalidBody()
        => ApiProblems.BadRequest(
            "Corpo inválido",
            "O corpo deve ser um JSON com ao menos um campo: label, plan, weeklyResetDay e weeklyResetMinute (juntos) ou clearWeeklyReset.");

    private static IResult InvalidLabel()
        => ApiProblems.BadRequest(
            "Apelido inválido",
            $"O apelido deve ter de 1 a {DataSourceLabels.MaxLength} caracteres, sem espaço nas pontas nem caracteres de controle.");

    /// <summary>
    /// Shared by the range, type and pairing errors of the three weekly reset fields.
    /// </summary>
    private static IResult InvalidWeeklyReset()
        => ApiProblems.BadRequest(
            "Reinício semanal inválido",
            "Informe weeklyResetDay (0 a 6, domingo = 0) e weeklyResetMinute (0 a 1439, horário local) juntos, ou clearWeeklyReset isolado.");

    /// <summary>
    /// The listed texts match exactly the cases AccountPlans accepts, which are case-sensitive.
    /// </summary>
    private static IResult InvalidPlan()
        => ApiProblems.BadRequest(
            "Plano inválido",
            "O plano deve ser unknown, pro, max, ultra, ultra_verified ou api (em minúsculas).");
}
