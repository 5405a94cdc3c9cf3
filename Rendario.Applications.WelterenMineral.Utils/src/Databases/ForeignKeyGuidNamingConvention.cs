/*
 * An Entity Framework store-model convention that renames foreign-key columns: when one end of a
 * single-column foreign-key association is a column ending in _Guid and the other end is a column
 * named Id, the _Guid column gets the suffix _Id instead.
 */
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    //http://entityframework.net/rename-foreign-key-properties
    public class ForeignKeyGuidNamingConvention : IStoreModelConvention<AssociationType>
    {
        private const string GuidNameSuffix = "_Guid";

        public void Apply(AssociationType association, DbModel model)
        {
            if (association.IsForeignKey)
            {
                var constraint = association.Constraint;

                // Both directions are tested, so the rename happens whichever end holds the _Guid
                // column; for example, Sample_Guid paired with Id becomes Sample_Id.
                if (NamesShouldBeReplaced(constraint.FromProperties, constraint.ToProperties))
                {
                    ReplaceForeignKeyName(constraint.FromProperties[0]);
                }
                if (NamesShouldBeReplaced(constraint.ToProperties, constraint.FromProperties))
                {
                    ReplaceForeignKeyName(constraint.ToProperties[0]);
                }
            }
        }

        private bool NamesShouldBeReplaced(ReadOnlyMetadataCollection<EdmProperty> properties, ReadOnlyMetadataCollection<EdmProperty> otherEndProperties)
        {
            // Composite keys are left untouched.
            if (properties.Count != otherEndProperties.Count || properties.Count != 1)
                return false;

            return properties[0].Name.EndsWith(GuidNameSuffix) && otherEndProperties[0].Name == "Id";
        }

        private void ReplaceForeignKeyName(EdmProperty property)
        {
            var currentName = property.Name;
            property.Name = currentName.Substring(0, currentName.Length - GuidNameSuffix.Length) + "_Id";
        }
    }
}
