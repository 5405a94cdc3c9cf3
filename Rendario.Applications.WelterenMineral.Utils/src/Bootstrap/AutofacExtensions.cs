using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Core;

namespace Rendario.Applications.WelterenMineral.Utils.Bootstrap
{
    public static class AutofacExtensions
    {
        [ThreadStatic]
        private static List<Parameter> _forwardedParameters;

        /// <summary>
        /// A Preparing handler that hands the parameters of a factory call on to the components the
        /// factory resolves next on the same thread: a resolve that brings parameters stores them,
        /// the ones after it that bring none receive them (a component's dependencies resolve one
        /// after another, each without the factory's parameters).
        /// </summary>
        public static void ForwardFactoryParameters(PreparingEventArgs e)
        {
            var parameters = e.Parameters.ToList();
            if (parameters.Count > 0)
            {
                _forwardedParameters = parameters;
            }
            else if (_forwardedParameters != null)
            {
                e.Parameters = _forwardedParameters;
            }
        }
    }
}
