using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services;

/// <summary>
/// Classifies a failed database connect into the localization key of a hint.
/// </summary>
public static class ConnectionHints
{
	/// <summary>The <c>app.hint.*</c> key that applies to this failure, or null when there is no hint.</summary>
	public static string? HintKey(DatabaseType type, string error, bool timedOut)
	{
		// A null error is treated as empty text, so only timedOut can produce a hint.
		error ??= "";
		bool Has(params string[] parts) => parts.Any(p => error.Contains(p, StringComparison.OrdinalIgnoreCase));
		// The first match wins, so credential and database hints take precedence over the timeout
		// hint for the same text.
		switch (type)
		{
			case DatabaseType.SqlServer:
				// "not accessible" also contains "access", so it is excluded here and does not
				// produce the range hint.
				if (Has("access") && !Has("not accessible")) return "app.hint.msrange";
				if (timedOut || Has("timeout", "timed out", "超时")) return "app.hint.timeout";
				break;
			case DatabaseType.MySql or DatabaseType.MariaDb:
				if (Has("1045", "Access denied")) return "app.hint.mysqlrange";
				if (Has("Unknown database")) return "app.hint.datadbrange";
				if (timedOut || Has("timeout", "timed out")) return "app.hint.timeout";
				break;
			case DatabaseType.OracleDatabase:
				if (Has("ORA-01017")) return "app.hint.orarange";
				if (Has("ORA-12514", "ORA-12505")) return "app.hint.oraservice";
				if (Has("ORA-01033")) return "app.hint.dbrange";
				break;
			case DatabaseType.Sqlite:
				if (Has("unable to open")) return "app.hint.file";
				if (Has("authorization denied")) return "app.hint.msrange";
				break;
			case DatabaseType.PostgreSql or DatabaseType.TimescaleDb:
				if (Has("password")) return "app.hint.msrange";
				if (Has("does not exist")) return "app.hint.dbrange";
				if (timedOut || Has("timeout", "timed out", "超时")) return "app.hint.timeout";
				break;
		}
		// Network trouble any engine can report.
		if (timedOut || Has("getaddrinfo", "11001", "hostname", "无法解析"))
			return "app.hint.hostbad";
		return null;
	}
}
