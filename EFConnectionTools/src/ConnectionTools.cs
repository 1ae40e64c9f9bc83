/*
 * Rewrites the SQL Server connection string of an Entity Framework context in place. The current
 * string is parsed, each non-empty argument replaces its matching key, and the result is assigned
 * back to the context's connection.
 */
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;

namespace EFConnectionTools
{
    public static class ConnectionTools
    {
        /// <summary>
        /// A null or empty argument keeps the existing value, so ChangeDatabeConnection("Sales")
        /// changes only the catalog and, as set below, the security mode.
        /// </summary>
        public static void ChangeDatabeConnection(this DbContext context,string initialCatalog = "", string dataSource = "", string userId = "", string password = "",bool integratedSecury = true)
        {
            // A failed switch leaves the connection string unchanged and its exception goes on to
            // the caller.
            try
            {
                EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder();
                entityBuilder.ProviderConnectionString = context.Database.Connection.ConnectionString;

                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(entityBuilder.ProviderConnectionString);

                if(!string.IsNullOrEmpty(initialCatalog))
                {
                    sqlBuilder.InitialCatalog = initialCatalog;                    
                }

                if(!string.IsNullOrEmpty(dataSource))
                {
                    sqlBuilder.DataSource = dataSource;                  
                }

                if(!string.IsNullOrEmpty(userId))
                {
                    sqlBuilder.UserID = userId;                
                }

                if(!string.IsNullOrEmpty(password))
                {
                    sqlBuilder.Password = password;
                }

                // The flag applies only when neither a user id nor a password is passed. With the
                // default true, a call like ("Sales") also sets Integrated Security=True, while
                // passing credentials leaves the parsed setting as it was.
                if(string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(password))
                {
                    sqlBuilder.IntegratedSecurity = integratedSecury;
                }

                // Nothing reaches the context until this assignment, after all keys are set.
                context.Database.Connection.ConnectionString = sqlBuilder.ConnectionString;
            }
            catch
            {
                throw;
            }
        }
    }
}
