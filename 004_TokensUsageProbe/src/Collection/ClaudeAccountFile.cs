using System;
using System.Buffers;
using System.IO;
using System.Text.Json;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// Lê as três informações que o login do Claude Code escreve em <c>.claude.json</c> — a conta, a
/// organização e o tipo de cobrança — sem conhecer nada do arquivo além dos três campos do objeto
/// <c>oauthAccount</c> da raiz.
///
/// O arquivo cresce sem limite: além das credenciais carrega o estado de todos os projetos.
/// Desserializar tudo para guardar três campos processaria megabytes por uma informação de alguns
/// bytes. O leitor percorre o arquivo em UTF-8 por partes e devolve assim que fecha o objeto
/// <c>oauthAccount</c> ou, sem ele, o objeto raiz.
///
/// Um valor maior do que o teto é tratado como ausente, nunca como valor.
/// </summary>
internal static class ClaudeAccountFile
{
    private const int InitialBuffer = 16 * 1024;

    /// <summary>Maior token único que o buffer pode crescer para conter.</summary>
    private const int MaxTokenBytes = 16 * 1024 * 1024;

    /// <summary>Teto do arquivo inteiro, aplicado enquanto ele é lido.</summary>
    private const long MaxTotalBytes = 64L * 1024 * 1024;

    /// <summary>Teto, em bytes, de um valor lido; acima dele o campo vale ausente.</summary>
    private const int MaxValueBytes = 100;

    /// <summary>Teto do <c>billingType</c>, que não é um identificador: o que entra no modelo é só
    /// o <i>formato</i> de token.</summary>
    private const int MaxBillingTypeLength = 40;

    public static AccountReadResult Read(string path)
    {
        try
        {
            // Nunca seguir ponto de reanálise.
            FileAttributes attributes = File.GetAttributes(path);
            // A link on the file itself is refused before opening, so the read never follows it to
            // another target.
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return new AccountReadResult(null, AccountReadStatus.Unreadable, "ReparsePoint");
            }

            using FileStream stream = new(path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read | FileShare.Write | FileShare.Delete,
                Options = FileOptions.SequentialScan,
                BufferSize = 0,
            });
            return Scan(stream);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return new AccountReadResult(null, AccountReadStatus.NoFile, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException or InvalidOperationException or InvalidDataException)
        {
            // JsonException é o JSON truncado no meio de uma escrita; o resto é arquivo trancado,
            // sumido entre a verificação e a abertura, ou acima dos tetos de leitura.
            // O nome da exceção é diagnóstico, não identificador.
            return new AccountReadResult(null, AccountReadStatus.Unreadable, ex.GetType().Name);
        }
    }

    // BOM UTF-8, ignorado no começo do arquivo.
    private static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];

    private static AccountReadResult Scan(FileStream stream)
    {
        // Pool em vez de um `new byte[...]`: a cada crescimento do buffer o array velho volta
        // para o pool, limpo.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(InitialBuffer);
        try
        {
            int available = 0;
            long total = 0;
            Scanner scanner = new();
            // Depth 256 lets deeply nested project state pass; going deeper throws JsonException,
            // which Read reports as Unreadable.
            JsonReaderState state = new(new JsonReaderOptions { MaxDepth = 256 });
            bool sniff = true;
            bool sawEof = false;
            while (true)
            {
                // Reading into the unused tail keeps the bytes the last Feed left behind in front,
                // so a token split across reads is seen whole on the next pass.
                int read = stream.Read(buffer, available, buffer.Length - available);
                if (read == 0)
                {
                    sawEof = true;
                }

                available += read;
                total += read;
                // Checked after every read, so a file growing during the scan is still cut off at
                // 64 MiB rather than at its size when opened.
                if (total > MaxTotalBytes)
                {
                    throw new InvalidDataException("File too large.");
                }

                int pos = 0;
                if (sniff)
                {
                    // Resolve o BOM na primeira leitura, antes que o texto chegue ao JSON.
                    while (!sawEof && available < Bom.Length)
                    {
                        read = stream.Read(buffer, available, buffer.Length - available);
                        sawEof = read == 0;
                        available += read;
                        total += read;
                    }

                    sniff = false;
                    // A file of fewer than three bytes never matches and is handed to the JSON
                    // reader as it is.
                    if (available >= Bom.Length && buffer.AsSpan(0, Bom.Length).SequenceEqual(Bom))
                    {
                        pos = Bom.Length;
                    }
                }

                ReadOnlySpan<byte> block = buffer.AsSpan(pos, available - pos);
                int consumed = Feed(block, sawEof, ref state, scanner, out AccountReadResult? verdict);
                if (verdict is not null)
                {
                    return verdict;
                }

                if (sawEof)
                {
                    // EOF sem resposta: o objeto não fechou — o arquivo está incompleto.
                    return new AccountReadResult(null, AccountReadStatus.Unreadable, "InvalidDataException");
                }

                // The reader only consumes whole tokens; the unconsumed tail is shifted to the
                // front so the next read appends the rest of the token to it.
                int leftover = available - pos - consumed;
                Buffer.BlockCopy(buffer, pos + consumed, buffer, 0, leftover);
                available = leftover;
                // A full buffer after the shift means not one token fit, so reading more into it
                // would return zero and be mistaken for end of file.
                if (available == buffer.Length)
                {
                    // Um token maior que o buffer atual: o leitor não guarda o que já passou, então
                    // o buffer cresce e o token é reemitido inteiro. O antigo volta para o pool.
                    if (buffer.Length >= MaxTokenBytes)
                    {
                        throw new InvalidDataException("Token too large.");
                    }

                    // Doubling from 16 KiB reaches the 16 MiB ceiling after ten growths; Rent may
                    // hand back a larger array, which the check above also accounts for.
                    byte[] larger = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                    Buffer.BlockCopy(buffer, 0, larger, 0, available);
                    // Cleared on return because the bytes may hold account identifiers from the
                    // file.
                    ArrayPool<byte>.Shared.Return(buffer, true);
                    buffer = larger;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer, true);
        }
    }

    private static int Feed(
        ReadOnlySpan<byte> block,
        bool final,
        ref JsonReaderState state,
        Scanner scanner,
        out AccountReadResult? result)
    {
        // The state carries nesting and position across blocks; `final` tells the reader that a
        // token cut off at the end of the block is an error, not an incomplete read.
        Utf8JsonReader reader = new(block, final, state);
        result = null;
        while (reader.Read())
        {
            result = scanner.Accept(ref reader);
            if (result is not null)
            {
                // After an answer the state is not saved, because Scan returns at once and nothing
                // is read again.
                return (int)reader.BytesConsumed;
            }
        }

        // Saved only when the block runs out, so the next Feed resumes just after the last whole
        // token.
        state = reader.CurrentState;
        return (int)reader.BytesConsumed;
    }

    /// <summary>
    /// Recolhe os três campos da chave <c>oauthAccount</c> do objeto raiz. O estado acumulado fica
    /// no objeto, fora do <c>Utf8JsonReader</c>, e sobrevive quando o buffer é movido.
    /// </summary>
    private sealed class Scanner
    {
        private Phase _phase = Phase.Start;
        private Field _field = Field.None;
        private string? _accountUuid;
        private string? _organizationUuid;
        private string? _billingType;

        public AccountReadResult? Accept(ref Utf8JsonReader reader)
        {
            JsonTokenType token = reader.TokenType;
            switch (_phase)
            {
                case Phase.Start:
                    // A root that is an array or scalar cannot hold oauthAccount, so the answer is
                    // NoAccount without reading further.
                    if (token != JsonTokenType.StartObject)
                    {
                        return NoAccount();
                    }

                    _phase = Phase.Root;
                    return null;

                case Phase.Root:
                    // Closing the root without having entered oauthAccount ends the scan;
                    // oauthAccount keys nested in projects are skipped by the depth-1 check.
                    if (token == JsonTokenType.EndObject && reader.CurrentDepth == 0)
                    {
                        return NoAccount();
                    }

                    if (token == JsonTokenType.PropertyName && reader.CurrentDepth == 1
                        && reader.ValueTextEquals(OauthAccount))
                    {
                        _phase = Phase.PendingOauth;
                    }

                    return null;

                case Phase.PendingOauth:
                    // A null or non-object oauthAccount drops back to Root, so a later duplicate
                    // key is still tried.
                    _phase = token == JsonTokenType.StartObject ? Phase.InOauth : Phase.Root;
                    return null;

                default:
                    return InOauth(ref reader);
            }
        }

        private AccountReadResult? InOauth(ref Utf8JsonReader reader)
        {
            int depth = reader.CurrentDepth;
            switch (reader.TokenType)
            {
                // Depth 2 is the direct members of oauthAccount; properties of nested objects
                // inside it are ignored.
                case JsonTokenType.PropertyName when depth == OauthDepth:
                    _field = reader.ValueTextEquals(AccountUuid) ? Field.AccountUuid
                        : reader.ValueTextEquals(OrganizationUuid) ? Field.OrganizationUuid
                        : reader.ValueTextEquals(BillingType) ? Field.BillingType
                        : Field.None;
                    return null;

                case JsonTokenType.String when depth == OauthDepth && _field is not Field.None:
                    // O teto decide o valor, nunca a resposta: acima dele o campo vale ausente.
                    string? value = reader.ValueSpan.Length <= MaxValueBytes ? reader.GetString() : null;
                    switch (_field)
                    {
                        case Field.AccountUuid: _accountUuid = value; break;
                        case Field.OrganizationUuid: _organizationUuid = value; break;
                        default: _billingType = value; break;
                    }

                    _field = Field.None;
                    return null;

                // The oauthAccount object closes at depth 1; the scan ends here even if the root
                // goes on.
                case JsonTokenType.EndObject when depth == OauthDepth - 1:
                    return Finish();

                default:
                    // A non-string value, such as a number or object, clears the pending field so
                    // that the next string is not assigned to it.
                    if (depth == OauthDepth)
                    {
                        _field = Field.None;
                    }

                    return null;
            }
        }

        private AccountReadResult? Finish()
        {
            // A conta é o que sustenta o resultado: sem ela não há conta. A organização e o tipo
            // de cobrança só a acompanham. Os GUIDs são re-emitidos em "D".
            if (_accountUuid is null || !Guid.TryParseExact(_accountUuid, "D", out Guid account))
            {
                return NoAccount();
            }

            // A malformed organization or billing type becomes null without rejecting the account.
            string? organization = _organizationUuid is not null
                && Guid.TryParseExact(_organizationUuid, "D", out Guid org)
                    ? org.ToString("D")
                    : null;

            string? billingType = _billingType is not null && IsToken(_billingType)
                ? _billingType
                : null;

            return new AccountReadResult(
                new AccountReading(account.ToString("D"), organization, billingType),
                AccountReadStatus.Read,
                null);
        }

        /// <summary>[A-Za-z0-9_-]+ até o limite: o que entra no modelo são letras, dígitos,
        /// hífen e sublinhado — espaço, barra ou controle invalidam o valor.</summary>
        private static bool IsToken(string value)
        {
            int length = value.Length;
            // Length counts UTF-16 chars; with only ASCII accepted below, that equals the byte
            // count.
            if (length is 0 or > MaxBillingTypeLength)
            {
                return false;
            }

            foreach (char c in value)
            {
                bool ok = c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_';
                if (!ok)
                {
                    return false;
                }
            }

            return true;
        }

        private static AccountReadResult NoAccount() =>
            new(null, AccountReadStatus.NoAccount, null);

        private const string OauthAccount = "oauthAccount";
        private const string AccountUuid = "accountUuid";
        private const string OrganizationUuid = "organizationUuid";
        private const string BillingType = "billingType";
        private const int OauthDepth = 2;

        private enum Phase
        {
            Start,
            Root,
            PendingOauth,
            InOauth,
        }

        private enum Field
        {
            None,
            AccountUuid,
            OrganizationUuid,
            BillingType,
        }
    }
}
