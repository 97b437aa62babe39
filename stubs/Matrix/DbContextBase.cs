// Stand-in for the maker's shared library Matrix.Data (not served by any registry): the base of the
// project's EF Core contexts.
using Microsoft.EntityFrameworkCore;

namespace Matrix.Data.EntityFrameworkCore;

public abstract class DbContextBase : DbContext
{
    protected DbContextBase(DbContextOptions options) : base(options) { }
}
