/*
 * Holds a numbered, named SQL migration step.
 */
using System;
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;

namespace TokensUsage.Probe.Storage;

public sealed record Migration(int Version, string Name, string Sql);
