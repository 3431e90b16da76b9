// Stand-in for the JetEntityFrameworkProvider package's factory, which no registry serves. The
// application's config registers it as JetEntityFrameworkProvider; it hands out the Jet stand-in's
// OleDbConnection (stubs/Jet/OleDb.cs). Compiled into DBUpd off Windows only.
using System.Data.Common;
using System.Data.OleDb;

namespace JetEntityFrameworkProvider
{
    public class JetProviderFactory : DbProviderFactory
    {
        public static readonly JetProviderFactory Instance = new JetProviderFactory();

        public override DbConnection CreateConnection() => new OleDbConnection();
    }
}
