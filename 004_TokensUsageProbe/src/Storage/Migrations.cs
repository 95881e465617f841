/*
 * Holds the SQLite schema history as an ordered list of Migration values, each pairing a version
 * number and a name with a raw SQL script. The first script creates the base tables. The second
 * rebuilds usage_events and file_checkpoints with a data_source_id column, seeds data source 1,
 * and copies every existing row into that source. Later scripts add the account tables, a covering
 * index and a partial index, a provider column, and account_rate_limits. Each script depends on
 * the tables and columns left by the ones before it, so All must stay in ascending version order,
 * and Latest takes the version of its final entry.
 */
namespace TokensUsage.Probe.Storage;

/// <remarks>Migrações forward-only, sem knob de rollback: uma versão mais nova que o binário falha no arranque
/// (`SchemaTooNewException`), mesma regra do core. Fonte de verdade de owner: <c>docs/reference/sqlite-schema.md</c>.</remarks>
public static class Migrations
{
    /// <summary>
    /// Base schema. Token counts are NOT NULL, while thinking_tokens and every cost field may be
    /// null; cost_nanos holds an integer amount and reported_cost_usd is kept as text. usage_events
    /// is keyed by (source, event_key), so an event key can appear only once per source string. The
    /// doubled quotes around offset are the verbatim-string escape and reach SQLite as a quoted
    /// identifier, which is needed because OFFSET is a keyword. budgets rejects a limit_nanos of
    /// zero or less. outbox has no uniqueness rule beyond its id.
    /// </summary>
    private static readonly Migration V1 = new(1, "initial", @"
CREATE TABLE usage_events (
    source TEXT NOT NULL,
    event_key TEXT NOT NULL,
    revision INTEGER NOT NULL,
    timestamp_utc INTEGER NOT NULL,
    session_id TEXT NOT NULL,
    request_id TEXT,
    model TEXT NOT NULL,
    input_tokens INTEGER NOT NULL,
    output_tokens INTEGER NOT NULL,
    cache_read_tokens INTEGER NOT NULL,
    cache_write_5m_tokens INTEGER NOT NULL,
    cache_write_1h_tokens INTEGER NOT NULL,
    cache_write_unspecified_tokens INTEGER NOT NULL,
    thinking_tokens INTEGER,
    speed TEXT,
    service_tier TEXT,
    inference_geo TEXT,
    web_search_requests INTEGER NOT NULL DEFAULT 0,
    effort TEXT,
    project_path TEXT,
    git_branch TEXT,
    is_sidechain INTEGER NOT NULL CHECK (is_sidechain IN (0, 1)),
    agent_id TEXT,
    attribution_agent TEXT,
    client_version TEXT,
    reported_cost_usd TEXT,
    cost_nanos INTEGER,
    cost_status TEXT,
    pricing_version TEXT,
    first_seen_utc INTEGER NOT NULL,
    updated_utc INTEGER NOT NULL,
    PRIMARY KEY (source, event_key)
);
CREATE INDEX ix_usage_events_timestamp_utc ON usage_events (timestamp_utc);
CREATE INDEX ix_usage_events_session_id ON usage_events (session_id);
CREATE INDEX ix_usage_events_request_id ON usage_events (request_id);
CREATE INDEX ix_usage_events_project_path ON usage_events (project_path);

CREATE TABLE file_checkpoints (
    source TEXT NOT NULL,
    path TEXT NOT NULL,
    length INTEGER NOT NULL,
    last_write_utc INTEGER NOT NULL,
    ""offset"" INTEGER NOT NULL,
    prefix_hash TEXT NOT NULL,
    lines_read INTEGER NOT NULL,
    lines_ignored INTEGER NOT NULL,
    lines_malformed INTEGER NOT NULL,
    last_error_code TEXT,
    updated_utc INTEGER NOT NULL,
    PRIMARY KEY (source, path)
);

CREATE TABLE budgets (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    scope TEXT NOT NULL CHECK (scope IN ('global', 'project')),
    project_path TEXT,
    period TEXT NOT NULL CHECK (period IN ('daily', 'monthly')),
    limit_nanos INTEGER NOT NULL CHECK (limit_nanos > 0),
    created_utc INTEGER NOT NULL,
    updated_utc INTEGER NOT NULL,
    CHECK ((scope = 'global' AND project_path IS NULL) OR (scope = 'project' AND project_path IS NOT NULL))
);
-- No SQLite, NULL é distinto de NULL num UNIQUE: (global, NULL, daily) poderia repetir. O índice por expressão
-- troca o NULL por vazio (o CHECK acima garante que só o escopo global tem project_path nulo).
CREATE UNIQUE INDEX ux_budgets_scope_project_period ON budgets (scope, COALESCE(project_path, ''), period);

CREATE TABLE outbox (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    source TEXT NOT NULL,
    event_key TEXT NOT NULL,
    created_utc INTEGER NOT NULL,
    sent_utc INTEGER
);");

    /// <summary>Enriquecimento multi-fonte: `data_sources` identifica a origem declarada (ADR-050),
    /// as chaves de evento passam a começar pelo `data_source_id`, e o checkpoint vira um por fonte. Rebuild com
    /// dados: a migração aumenta o WAL temporariamente e, por serialização, fala como um escritor (a grande exige
    /// a mesma nota operacional da ADR-053).</summary>
    private static readonly Migration V2 = new(2, "data-sources", @"
CREATE TABLE data_sources (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tool TEXT NOT NULL,
    root_path TEXT,
    root_key TEXT,
    label TEXT NOT NULL CHECK (length(label) > 0),
    origin TEXT NOT NULL,
    enabled INTEGER NOT NULL CHECK (enabled IN (0, 1)),
    created_utc INTEGER NOT NULL,
    updated_utc INTEGER NOT NULL,
    CHECK ((root_path IS NULL) = (root_key IS NULL))
);
CREATE UNIQUE INDEX ux_data_sources_tool_root ON data_sources (tool, root_key);
INSERT INTO data_sources (id, tool, root_path, root_key, label, origin, enabled, created_utc, updated_utc)
VALUES (1, 'ClaudeCode', NULL, NULL, 'claude', 'Detected', 1,
        CAST(strftime('%s', 'now') AS INTEGER) * 1000, CAST(strftime('%s', 'now') AS INTEGER) * 1000);

CREATE TABLE usage_events_v2 (
    data_source_id INTEGER NOT NULL REFERENCES data_sources (id),
    source TEXT NOT NULL,
    event_key TEXT NOT NULL,
    revision INTEGER NOT NULL,
    timestamp_utc INTEGER NOT NULL,
    session_id TEXT NOT NULL,
    request_id TEXT,
    model TEXT NOT NULL,
    input_tokens INTEGER NOT NULL,
    output_tokens INTEGER NOT NULL,
    cache_read_tokens INTEGER NOT NULL,
    cache_write_5m_tokens INTEGER NOT NULL,
    cache_write_1h_tokens INTEGER NOT NULL,
    cache_write_unspecified_tokens INTEGER NOT NULL,
    thinking_tokens INTEGER,
    speed TEXT,
    service_tier TEXT,
    inference_geo TEXT,
    web_search_requests INTEGER NOT NULL DEFAULT 0,
    effort TEXT,
    project_path TEXT,
    git_branch TEXT,
    is_sidechain INTEGER NOT NULL CHECK (is_sidechain IN (0, 1)),
    agent_id TEXT,
    attribution_agent TEXT,
    client_version TEXT,
    reported_cost_usd TEXT,
    cost_nanos INTEGER,
    cost_status TEXT,
    pricing_version TEXT,
    first_seen_utc INTEGER NOT NULL,
    updated_utc INTEGER NOT NULL,
    PRIMARY KEY (data_source_id, source, event_key)
);
INSERT INTO usage_events_v2 (
    data_source_id, source, event_key, revision, timestamp_utc, session_id, request_id, model,
    input_tokens, output_tokens, cache_read_tokens, cache_write_5m_tokens, cache_write_1h_tokens,
    cache_write_unspecified_tokens, thinking_tokens, speed, service_tier, inference_geo, web_search_requests,
    effort, project_path, git_branch, is_sidechain, agent_id, attribution_agent, client_version,
    reported_cost_usd, cost_nanos, cost_status, pricing_version, first_seen_utc, updated_utc)
SELECT
    1, source, event_key, revision, timestamp_utc, session_id, request_id, model,
    input_tokens, output_tokens, cache_read_tokens, cache_write_5m_tokens, cache_write_1h_tokens,
    cache_write_unspecified_tokens, thinking_tokens, speed, service_tier, inference_geo, web_search_requests,
    effort, project_path, git_branch, is_sidechain, agent_id, attribution_agent, client_version,
    reported_cost_usd, cost_nanos, cost_status, pricing_version, first_seen_utc, updated_utc
FROM usage_events;
DROP TABLE usage_events;
ALTER TABLE usage_events_v2 RENAME TO usage_events;
CREATE INDEX ix_usage_events_timestamp_utc ON usage_events (timestamp_utc);
CREATE INDEX ix_usage_events_session_id ON usage_events (session_id);
CREATE INDEX ix_usage_events_request_id ON usage_events (request_id);
CREATE INDEX ix_usage_events_project_path ON usage_events (project_path);
CREATE INDEX ix_usage_events_data_source_timestamp ON usage_events (data_source_id, timestamp_utc);
-- D16: a ingestão procura a chave em todas as fontes para ignorar a cópia de um evento já importado.
CREATE INDEX ix_usage_events_source_event_key ON usage_events (source, event_key);

CREATE TABLE file_checkpoints_v2 (
    data_source_id INTEGER NOT NULL REFERENCES data_sources (id),
    source TEXT NOT NULL,
    path TEXT NOT NULL,
    length INTEGER NOT NULL,
    last_write_utc INTEGER NOT NULL,
    ""offset"" INTEGER NOT NULL,
    prefix_hash TEXT NOT NULL,
    lines_read INTEGER NOT NULL,
    lines_ignored INTEGER NOT NULL,
    lines_malformed INTEGER NOT NULL,
    last_error_code TEXT,
    updated_utc INTEGER NOT NULL,
    PRIMARY KEY (data_source_id, source, path)
);
INSERT INTO file_checkpoints_v2 (
    data_source_id, source, path, length, last_write_utc, ""offset"", prefix_hash, lines_read, lines_ignored,
    lines_malformed, last_error_code, updated_utc)
SELECT
    1, source, path, length, last_write_utc, ""offset"", prefix_hash, lines_read, lines_ignored,
    lines_malformed, last_error_code, updated_utc
FROM file_checkpoints;
DROP TABLE file_checkpoints;
ALTER TABLE file_checkpoints_v2 RENAME TO file_checkpoints;");

    /// <summary>Identidade da conta: `accounts` + a ligação por fonte com intervalos de vigência.</summary>
    private static readonly Migration V3 = new(3, "accounts", @"
CREATE TABLE accounts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tool TEXT NOT NULL,
    external_id TEXT NOT NULL CHECK (length(external_id) > 0),
    organization_external_id TEXT,
    billing_type TEXT,
    label TEXT NOT NULL CHECK (length(label) > 0),
    plan TEXT NOT NULL DEFAULT 'unknown',
    created_utc INTEGER NOT NULL,
    updated_utc INTEGER NOT NULL
);
CREATE UNIQUE INDEX ux_accounts_tool_external ON accounts (tool, external_id);

CREATE TABLE data_source_accounts (
    data_source_id INTEGER NOT NULL REFERENCES data_sources (id),
    account_id INTEGER NOT NULL REFERENCES accounts (id),
    valid_from_utc INTEGER NOT NULL,
    valid_to_utc INTEGER,
    PRIMARY KEY (data_source_id, valid_from_utc),
    CHECK (valid_to_utc IS NULL OR valid_to_utc >= valid_from_utc)
);
CREATE UNIQUE INDEX ux_data_source_accounts_open ON data_source_accounts (data_source_id) WHERE valid_to_utc IS NULL;
CREATE INDEX ix_data_source_accounts_account ON data_source_accounts (account_id);");

    /// <summary>Índices para o agregador diário e de faturação: cobrem a janela temporal compilada
    /// no SQLite e a procura dos eventos por preço desconhecido.</summary>
    private static readonly Migration V4 = new(4, "period_indexes", @"
CREATE INDEX ix_usage_events_period_covering ON usage_events (
    timestamp_utc, cost_nanos, cost_status, input_tokens, output_tokens, cache_read_tokens,
    cache_write_5m_tokens, cache_write_1h_tokens, cache_write_unspecified_tokens, data_source_id, model,
    project_path, git_branch, is_sidechain, attribution_agent, agent_id, effort, speed, session_id);
CREATE INDEX ix_usage_events_unpriced ON usage_events (model, timestamp_utc, data_source_id)
    WHERE cost_nanos IS NULL OR COALESCE(cost_status, '') = 'unpriced' COLLATE NOCASE;");

    /// <summary>Hipótese B: a família do evento passa a vir do polling e da coluna por linha. O DEFAULT
    /// única e exclusivamente a migração: 'anthropic' é o valor que o discriminador unitário marcava para todo o
    /// catálogo.</summary>
    private static readonly Migration V5 = new(5, "event-provider",
        "ALTER TABLE usage_events ADD COLUMN provider TEXT NOT NULL DEFAULT 'anthropic';");

    /// <summary>Agenda semanal conhecida: dia é o número de DayOfWeek (0 = domingo, D28); minuto é o
    /// momento LOCAL em minutos a partir da meia-noite, nunca UTC.</summary>
    private static readonly Migration V6 = new(6, "account-limits", @"
ALTER TABLE accounts ADD COLUMN weekly_reset_dow INTEGER CHECK (weekly_reset_dow BETWEEN 0 AND 6);
ALTER TABLE accounts ADD COLUMN weekly_reset_minute INTEGER CHECK (weekly_reset_minute BETWEEN 0 AND 1439);

CREATE TABLE account_rate_limits (
    account_id INTEGER NOT NULL REFERENCES accounts (id),
    window TEXT NOT NULL CHECK (window IN ('five_hour', 'seven_day')),
    used_percentage REAL NOT NULL CHECK (used_percentage BETWEEN 0 AND 100),
    resets_at_utc INTEGER,
    observed_utc INTEGER NOT NULL,
    PRIMARY KEY (account_id, window)
);");

    /// <summary>
    /// Order is part of the contract. V2 reads from and drops the usage_events and file_checkpoints
    /// tables created by V1. V4 indexes the data_source_id column that V2 adds. V6 alters the
    /// accounts table from V3. Running any entry before its predecessors would therefore fail on
    /// missing tables or columns. A new migration goes at the end with the next version number,
    /// here 7, and that also moves Latest.
    /// </summary>
    public static IReadOnlyList<Migration> All { get; } = [V1, V2, V3, V4, V5, V6];

    /// <summary>
    /// Reads the version of the last element through the from-end index ^1 instead of scanning for
    /// a maximum, so it relies on All being non-empty and sorted ascending. With the six entries
    /// above it yields 6; an empty list would make this property throw when read.
    /// </summary>
    public static int Latest => All[^1].Version;
}
