/*
 * Defines an Entity Framework 6 code-first convention that maps non-public instance properties
 * marked with ColumnAttribute, which the default conventions leave unmapped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using System.Reflection;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public sealed class NonPublicColumnAttributeConvention : Convention
    {
        public NonPublicColumnAttributeConvention()
        {
            this.Types()
                .Having(NonPublicPropertiesWithColumnAttributes)
                .Configure((config, properties) =>
                {
                    foreach (var prop in properties)
                    {
                        config.Property(prop);
                    }
                });
        }

        /// <summary>
        /// Only non-public instance properties are checked, and the attribute may come from an
        /// inherited declaration. Returning null when none match tells Entity Framework to skip the
        /// type.
        /// </summary>
        private IEnumerable<PropertyInfo> NonPublicPropertiesWithColumnAttributes(Type type)
        {
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty | BindingFlags.SetProperty)
                .Where(propInfo => propInfo.GetCustomAttributes(typeof(ColumnAttribute), inherit: true).Any())
                .ToArray();

            if (!properties.Any())
                return null;

            return properties;
        }
    }
}
