/*
 * Holds the SQLite connection string and serves as its own IOptions wrapper, returning itself as
 * Value.
 */
using Microsoft.Extensions.Options;

namespace Headphone.Infrastructure.SocketAnswerTool;
public sealed class SqliteOptions : IOptions<SqliteOptions>
{
    public SqliteOptions Value
    {
        get
        {
            return this;
        }
    }

    public string ConnectionString { get; set; } = null!;
}
