using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Marquee.Server.Data;

/// <summary>Lets the EF tools build the model without starting the server.</summary>
public sealed class MarqueeDbDesignFactory : IDesignTimeDbContextFactory<MarqueeDb>
{
    public MarqueeDb CreateDbContext(string[] args)
        => new(new DbContextOptionsBuilder<MarqueeDb>().UseSqlite("Data Source=design.db").Options);
}
