namespace Rendario.Applications.WelterenMineral.Database
{
    public static class XRayDbContextFactoryExtensions
    {
        /// <summary>
        /// A context to read with (its callers only read; a reader may open one while another read-only context of the
        /// same database is held, where a writer may not).
        /// </summary>
        public static IXRayDbContext Connect(this IXRayDbContextFactory factory)
        {
            return factory.Connect(DbConnectMode.ReadOnly);
        }
    }
}
