/*
 * Checks ChangeDatabeConnection on an Entity Framework DbContext. Each test builds a context from
 * a connection string, switches it, and parses the result with SqlConnectionStringBuilder so that
 * single keys can be compared.
 */
using System.Data.Entity;
using System.Data.SqlClient;
using EFConnectionTools;
using Xunit;

namespace Tests
{
    public class EFConnectionToolsTests
    {
        /// <summary>
        /// The builder is made from the switched text before the context is disposed, so the caller
        /// can still read it after the using block ends.
        /// </summary>
        private static SqlConnectionStringBuilder Switch(string start, string catalog, string source, string user, string password, bool integrated)
        {
            using (var ctx = new DbContext(start))
            {
                ctx.ChangeDatabeConnection(catalog, source, user, password, integrated);
                return new SqlConnectionStringBuilder(ctx.Database.Connection.ConnectionString);
            }
        }

        [Fact]
        public void ChangesEveryGivenSetting()
        {
            var b = Switch("Data Source=srv1;Initial Catalog=Old;Integrated Security=True", "NewDb", "srv2", "sa", "secret", true);
            Assert.Equal("NewDb", b.InitialCatalog);
            Assert.Equal("srv2", b.DataSource);
            Assert.Equal("sa", b.UserID);
            Assert.Equal("secret", b.Password);

            // A connection string that the switch cannot read (not SqlClient's) is not switched, and the caller is told.
            using (var ctx = new DbContext(new System.Data.Odbc.OdbcConnection("Driver={SQL Server};Server=srv1;Database=Old"), true))
                Assert.ThrowsAny<System.ArgumentException>(() => ctx.ChangeDatabeConnection("NewDb"));
        }

        [Fact]
        public void EmptyArgumentsKeepTheOldSettings()
        {
            // Empty source, user and password leave srv1, u and p in place, and only the non-empty
            // catalog is written.
            var b = Switch("Data Source=srv1;Initial Catalog=Old;User ID=u;Password=p", "NewDb", "", "", "", false);
            Assert.Equal("NewDb", b.InitialCatalog);
            Assert.Equal("srv1", b.DataSource);
            Assert.Equal("u", b.UserID);
            Assert.Equal("p", b.Password);
        }

        [Fact]
        public void IntegratedSecurityIsSetOnlyWithoutUserAndPassword()
        {
            // With no user and no password, the false passed replaces the True of the start
            // string. With user u given, the false is ignored and True stays.
            Assert.False(Switch("Data Source=srv1;Integrated Security=True", "", "", "", "", false).IntegratedSecurity);
            Assert.True(Switch("Data Source=srv1;Integrated Security=True", "", "", "u", "", false).IntegratedSecurity);
        }
    }
}
