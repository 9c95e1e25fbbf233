using De.TaltaVik;
using Microsoft.Data.SqlClient;
using Xunit;

namespace De.TaltaVik.Tests
{
    /// <summary>
    /// Every test that reads or sets DBTools.IP_MSSQLSERVER stays in this class, since xunit
    /// runs test classes in parallel.
    /// </summary>
    public class DbServerTests
    {
        public DbServerTests()
        {
            DBTools.IP_MSSQLSERVER = "127.0.0.1,14330";
        }

        [Fact]
        public void KassenSystemCatalogFollowsTheLocation()
        {
            foreach ((int standort, string catalog) in new[] { (0, "KassenSystem"), (1, "KassenSystem"), (2, "KassenSystem2"), (3, "KassenSystem3"), (9, "KassenSystemTest") })
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(DBTools.ConnectionStringKassenSystem(standort));
                Assert.Equal(catalog, builder.InitialCatalog);
                Assert.Equal(DBTools.IP_MSSQLSERVER, builder.DataSource);
            }
        }
    }
}
