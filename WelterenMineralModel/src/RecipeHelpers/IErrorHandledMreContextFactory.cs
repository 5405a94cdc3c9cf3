using System;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.RecipeHelpers
{
    /// <summary>
    ///     Exception handling for MRE transactions.
    /// </summary>
    public interface IErrorHandledMreContextFactory
    {
        /// <summary>
        ///     Run transaction with new MRE context.
        /// </summary>
        /// <typeparam name="T">type of return value</typeparam>
        /// <param name="func">delegate function</param>
        /// <returns>return value of function</returns>
        T WithNewMreContext<T>(Func<IXRayDbContext, T> func);

        /// <summary>
        ///     Run transaction with new MRE context.
        /// </summary>
        /// <param name="action">action delegate</param>
        void WithNewMreContext(Action<IXRayDbContext> action);
    }
}
