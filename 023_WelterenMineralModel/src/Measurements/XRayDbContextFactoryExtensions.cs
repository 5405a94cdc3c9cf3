namespace Rendario.Applications.WelterenMineral.Database
{
    public static class XRayDbContextFactoryExtensions
    {
        /// <summary>
        /// A context that may read and write.
        /// </summary>
        public static IXRayDbContext Connect(this IXRayDbContextFactory factory)
        {
            return factory.Connect(DbConnectMode.ReadWrite);
        }
    }
}
