// Replacement for the Snowflake service: answers the HTTP+JSON calls of the Snowflake client and
// hands every statement on to PostgreSQL, one PostgreSQL connection per login session.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SnowflakeServer
{
    public class Server : IDisposable
    {
        private const string Name = @"(?:""(?:[^""]|"""")*""|\w+)";
        private static readonly Regex QuotedParts = new Regex(@"('(?:[^']|'')*'|""(?:[^""]|"""")*""|\$\$.*?\$\$)", RegexOptions.Singleline);
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        private static readonly object CatalogLock = new object();
        private static readonly string Catalog = new StreamReader(typeof(Server).Assembly.GetManifestResourceStream("Catalog.sql")).ReadToEnd();
        private static readonly string CatalogVersion = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Catalog)));
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, NpgsqlConnection> _sessions = new ConcurrentDictionary<string, NpgsqlConnection>();
        private readonly string _pgHost;
        private readonly int _pgPort;
        private int _sessionCount;

        public Server(int port, string pgHost, int pgPort)
        {
            _pgHost = pgHost;
            _pgPort = pgPort;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            var pgHost = args.Length > 1 ? args[1] : "127.0.0.1";
            var pgPort = args.Length > 2 ? int.Parse(args[2]) : 5432;
            var server = new Server(port, pgHost, pgPort);
            server.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{port}/, PostgreSQL at {pgHost}:{pgPort}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
            foreach (var connection in _sessions.Values)
            {
                connection.Dispose();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            JsonObject reply;
            try
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var request = body.Length > 0 ? JsonNode.Parse(body) : null;
                var token = Regex.Match(context.Request.Headers["Authorization"] ?? "", "Token=\"(.*)\"").Groups[1].Value;
                reply = context.Request.Url.AbsolutePath switch
                {
                    "/session/v1/login-request" => Login(context.Request.QueryString, request["data"]),
                    "/queries/v1/query-request" => Query(_sessions[token], request),
                    "/session" => CloseSession(token),
                    _ => new JsonObject { ["success"] = true }
                };
            }
            catch (Exception e)
            {
                // Every failure answers with code 2003 and PostgreSQL's SQLSTATE, or 08006 when
                // the error did not come from PostgreSQL, where Snowflake gives each error its own
                // code and state.
                reply = new JsonObject
                {
                    ["success"] = false,
                    ["code"] = 2003,
                    ["message"] = e.Message,
                    ["data"] = new JsonObject { ["sqlState"] = (e as PostgresException)?.SqlState ?? "08006", ["queryId"] = Guid.NewGuid().ToString() }
                };
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private JsonObject Login(NameValueCollection query, JsonNode data)
        {
            var database = query["databaseName"];
            var schema = query["schemaName"] ?? "PUBLIC";
            // The login name and password are passed on as the PostgreSQL user and password, so
            // the PostgreSQL server decides whether a login succeeds, where Snowflake checks them
            // against its own users.
            var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = _pgHost,
                Port = _pgPort,
                Username = (string)data["LOGIN_NAME"],
                Password = (string)data["PASSWORD"],
                Database = database,
                Pooling = false
            }.ConnectionString);
            connection.Open();
            lock (CatalogLock)
            {
                // The catalog is replaced only when it changed, so that logins never wait for the
                // locks of another session's open transaction.
                var installed = new NpgsqlCommand("CREATE SCHEMA IF NOT EXISTS \"PUBLIC\"; SELECT obj_description(to_regnamespace('\"INFORMATION_SCHEMA\"'))", connection).ExecuteScalar();
                if (installed as string != CatalogVersion)
                {
                    new NpgsqlCommand($"{Catalog} COMMENT ON SCHEMA \"INFORMATION_SCHEMA\" IS '{CatalogVersion}'", connection).ExecuteNonQuery();
                }
            }
            new NpgsqlCommand($"SET search_path TO \"{schema.Replace("\"", "\"\"")}\", public", connection).ExecuteNonQuery();
            var token = Guid.NewGuid().ToString();
            _sessions[token] = connection;
            return Success(new JsonObject
            {
                ["token"] = token,
                ["masterToken"] = token,
                ["sessionId"] = Interlocked.Increment(ref _sessionCount).ToString(),
                ["sessionInfo"] = new JsonObject { ["databaseName"] = database, ["schemaName"] = schema },
                ["parameters"] = new JsonArray
                {
                    new JsonObject { ["name"] = "DATE_OUTPUT_FORMAT", ["value"] = "YYYY-MM-DD" },
                    new JsonObject { ["name"] = "CLIENT_TELEMETRY_ENABLED", ["value"] = "false" }
                }
            });
        }

        private JsonObject CloseSession(string token)
        {
            if (_sessions.TryRemove(token, out var connection))
            {
                connection.Dispose();
            }
            return new JsonObject { ["success"] = true };
        }

        private static JsonObject Success(JsonObject data)
        {
            return new JsonObject { ["success"] = true, ["data"] = data };
        }

        private static JsonObject Query(NpgsqlConnection connection, JsonNode request)
        {
            lock (connection)
            {
                using var command = new NpgsqlCommand { Connection = connection };
                command.CommandText = Rewrite((string)request["sqlText"], request["bindings"] as JsonObject, command.Parameters);
                using var reader = command.ExecuteReader();
                var rowType = new JsonArray();
                var rowSet = new JsonArray();
                if (reader.FieldCount > 0)
                {
                    var columns = reader.GetColumnSchema();
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var (type, scale) = RowType(reader.GetFieldType(i), reader.GetDataTypeName(i), columns[i].NumericScale);
                        rowType.Add(new JsonObject { ["name"] = reader.GetName(i), ["type"] = type, ["scale"] = scale, ["nullable"] = true });
                    }
                    while (reader.Read())
                    {
                        var row = new JsonArray();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            row.Add(Encode(reader.GetValue(i), reader.GetDataTypeName(i)));
                        }
                        rowSet.Add(row);
                    }
                    // All rows come back inline in rowset however many there are, where Snowflake
                    // moves large results into separate chunks that the client downloads.
                    return Success(Result(rowType, rowSet, 4096));
                }
                if (Regex.IsMatch(command.CommandText, @"^\s*(INSERT|UPDATE|DELETE|MERGE)\b", RegexOptions.IgnoreCase))
                {
                    rowType.Add(new JsonObject { ["name"] = "number of rows affected", ["type"] = "fixed", ["scale"] = 0, ["nullable"] = false });
                    rowSet.Add(new JsonArray(reader.RecordsAffected.ToString(CultureInfo.InvariantCulture)));
                    return Success(Result(rowType, rowSet, 12288));
                }
                rowType.Add(new JsonObject { ["name"] = "status", ["type"] = "text", ["nullable"] = false });
                rowSet.Add(new JsonArray("Statement executed successfully."));
                return Success(Result(rowType, rowSet, 24576));
            }
        }

        private static JsonObject Result(JsonArray rowType, JsonArray rowSet, int statementTypeId)
        {
            return new JsonObject
            {
                ["rowtype"] = rowType,
                ["rowset"] = rowSet,
                ["queryId"] = Guid.NewGuid().ToString(),
                ["statementTypeId"] = statementTypeId,
                ["queryResultFormat"] = "json"
            };
        }

        /// <summary>
        /// Turns the Snowflake statement into PostgreSQL's and its ":name" binds into parameters.
        /// </summary>
        private static string Rewrite(string sql, JsonObject bindings, NpgsqlParameterCollection parameters)
        {
            sql = sql.Trim().TrimEnd(';');
            Match match;
            if (Regex.IsMatch(sql, @"^SHOW\s+DATABASES$", RegexOptions.IgnoreCase))
            {
                // Only a name column is returned, where Snowflake's SHOW DATABASES gives several
                // columns, such as created_on and name.
                return "SELECT datname::text AS name FROM pg_database WHERE NOT datistemplate ORDER BY datname";
            }
            if ((match = Regex.Match(sql, @"^DESC(?:RIBE)?\s+TABLE\s+(.+)$", RegexOptions.IgnoreCase)).Success)
            {
                return $"SELECT * FROM \"INFORMATION_SCHEMA\".desc_table({Literal(match.Groups[1].Value)})";
            }
            if ((match = Regex.Match(sql, $@"^ALTER\s+TABLE\s+(.+?)\s+DROP\s+UNIQUE\s*\(\s*({Name})\s*\)$", RegexOptions.IgnoreCase)).Success)
            {
                var column = match.Groups[2].Value;
                // An unquoted column name is lower-cased as PostgreSQL folds it, where Snowflake
                // folds unquoted names to upper case.
                column = column.StartsWith('"') ? column[1..^1].Replace("\"\"", "\"") : column.ToLowerInvariant();
                return $"SELECT \"INFORMATION_SCHEMA\".drop_constraint({Literal(match.Groups[1].Value)}, 'u', {Literal(column)})";
            }
            if ((match = Regex.Match(sql, @"^ALTER\s+TABLE\s+(.+?)\s+DROP\s+PRIMARY\s+KEY$", RegexOptions.IgnoreCase)).Success)
            {
                return $"SELECT \"INFORMATION_SCHEMA\".drop_constraint({Literal(match.Groups[1].Value)}, 'p', NULL)";
            }
            // ALTER COLUMN c <type> restates the type.
            if ((match = Regex.Match(sql, $@"^(ALTER\s+TABLE\s+.+?\s+ALTER\s+COLUMN\s+{Name})\s+(?!(?:SET|DROP|TYPE)\b)(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                sql = $"{match.Groups[1].Value} TYPE {match.Groups[2].Value}";
            }
            if ((match = Regex.Match(sql, $@"^CALL\s+((?:{Name}\.)*({Name}))\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                sql = $"SELECT {match.Groups[1].Value}({match.Groups[3].Value}) AS {match.Groups[2].Value}";
            }
            sql = Regex.Replace(sql, @"^CREATE\s+(?:OR\s+REPLACE\s+)?PROCEDURE\b", "CREATE OR REPLACE FUNCTION", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, $@"\bRENAME\s+TO\s+{Name}\.", "RENAME TO ", RegexOptions.IgnoreCase);
            var isDefinition = Regex.IsMatch(sql, @"^(CREATE\s+(TABLE|OR\s+REPLACE\s+FUNCTION)|ALTER\s+TABLE)\b", RegexOptions.IgnoreCase);
            var names = bindings?.Select(b => b.Key).ToList() ?? new List<string>();
            var parts = QuotedParts.Split(sql);
            for (var i = 0; i < parts.Length; i += 2)
            {
                var part = Regex.Replace(parts[i], @"\bINFORMATION_SCHEMA\.", "\"INFORMATION_SCHEMA\".", RegexOptions.IgnoreCase);
                // The time-travel clause AT(statement => LAST_QUERY_ID()) is removed, so the
                // statement reads the current data, not the data as of that earlier query as
                // Snowflake would.
                part = Regex.Replace(part, @"\s+AT\s*\(\s*statement\s*=>\s*LAST_QUERY_ID\s*\(\s*\)\s*\)", "", RegexOptions.IgnoreCase);
                part = Regex.Replace(part, @"(?<!:):(\w+)", m => names.Contains(m.Groups[1].Value) ? "$" + (names.IndexOf(m.Groups[1].Value) + 1) : m.Value);
                if (isDefinition)
                {
                    part = Regex.Replace(part, @"\bIDENTITY\s*\(\s*(\d+)\s*,\s*(\d+)\s*\)", "GENERATED BY DEFAULT AS IDENTITY (START WITH $1 INCREMENT BY $2)", RegexOptions.IgnoreCase);
                    part = Regex.Replace(part, @"\b(NUMBER|DOUBLE(?!\s+PRECISION)|TIMESTAMP_NTZ|TIMESTAMP_LTZ|TIMESTAMP_TZ|OBJECT|VARIANT|BINARY)\b", m => m.Value.ToUpperInvariant() switch
                    {
                        "NUMBER" => "numeric",
                        "DOUBLE" => "double precision",
                        "TIMESTAMP_NTZ" => "timestamp",
                        "OBJECT" or "VARIANT" => "jsonb",
                        "BINARY" => "bytea",
                        _ => "timestamptz"
                    }, RegexOptions.IgnoreCase);
                }
                parts[i] = part;
            }
            foreach (var name in names)
            {
                parameters.Add(Parameter((string)bindings[name]["type"], (string)bindings[name]["value"]));
            }
            return string.Concat(parts);
        }

        private static string Literal(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }

        private static NpgsqlParameter Parameter(string type, string text)
        {
            if (text == null)
            {
                return new NpgsqlParameter { Value = DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown };
            }
            var invariant = CultureInfo.InvariantCulture;
            return type switch
            {
                "FIXED" when text.Contains('.') => new NpgsqlParameter { Value = decimal.Parse(text, invariant) },
                "FIXED" => new NpgsqlParameter { Value = long.Parse(text, invariant) },
                "REAL" => new NpgsqlParameter { Value = double.Parse(text, invariant) },
                "BOOLEAN" => new NpgsqlParameter { Value = text == "1" || text.StartsWith('t') || text.StartsWith('T') },
                "DATE" => new NpgsqlParameter { Value = Epoch.AddMilliseconds(long.Parse(text, invariant)), NpgsqlDbType = NpgsqlDbType.Date },
                "TIME" => new NpgsqlParameter { Value = TimeSpan.FromTicks(long.Parse(text, invariant) / 100), NpgsqlDbType = NpgsqlDbType.Time },
                "TIMESTAMP_NTZ" => new NpgsqlParameter { Value = Epoch.AddTicks(long.Parse(text, invariant) / 100), NpgsqlDbType = NpgsqlDbType.Timestamp },
                "TIMESTAMP_LTZ" or "TIMESTAMP_TZ" => new NpgsqlParameter { Value = DateTime.SpecifyKind(Epoch.AddTicks(long.Parse(text.Split(' ')[0], invariant) / 100), DateTimeKind.Utc) },
                "BINARY" => new NpgsqlParameter { Value = Convert.FromHexString(text) },
                _ => new NpgsqlParameter { Value = text, NpgsqlDbType = NpgsqlDbType.Unknown }
            };
        }

        /// <summary>
        /// The rowtype type, and scale, under which the client decodes a PostgreSQL column.
        /// </summary>
        private static (string, int) RowType(Type type, string typeName, int? scale)
        {
            if (type == typeof(short) || type == typeof(int) || type == typeof(long)) return ("fixed", 0);
            if (type == typeof(decimal)) return ("fixed", scale ?? 9);
            if (type == typeof(double) || type == typeof(float)) return ("real", 0);
            if (type == typeof(bool)) return ("boolean", 0);
            if (type == typeof(TimeSpan) || type == typeof(TimeOnly)) return ("time", 9);
            if (type == typeof(byte[])) return ("binary", 0);
            if (type == typeof(DateTime))
            {
                return typeName switch
                {
                    "date" => ("date", 0),
                    "timestamp with time zone" => ("timestamp_ltz", 9),
                    _ => ("timestamp_ntz", 9)
                };
            }
            return ("text", 0);
        }

        /// <summary>
        /// A value as the rowset text that the client decodes.
        /// </summary>
        private static string Encode(object value, string typeName)
        {
            var invariant = CultureInfo.InvariantCulture;
            return value switch
            {
                DBNull => null,
                bool b => b ? "1" : "0",
                DateTime d when typeName == "date" => ((int)(d - Epoch).TotalDays).ToString(invariant),
                DateTime d => ((d - Epoch).Ticks / 10_000_000m).ToString(invariant),
                TimeSpan t => (t.Ticks / 10_000_000m).ToString(invariant),
                TimeOnly t => (t.Ticks / 10_000_000m).ToString(invariant),
                double d => d.ToString("R", invariant),
                float f => f.ToString("R", invariant),
                byte[] bytes => Convert.ToHexString(bytes),
                _ => Convert.ToString(value, invariant)
            };
        }
    }
}
