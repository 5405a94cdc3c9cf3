/*
 * Splits the context's property descriptors by ParentType: one list of those describing minerals,
 * one of those describing measured items. Each call runs the query again and returns a new list,
 * and a descriptor with any other ParentType is in neither.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace Rendario.Mre.Business
{
    /// <summary>
    /// The property descriptors of the database, split by what they describe.
    /// </summary>
    public class PropertyDescriptorBusiness
    {
        private readonly IMreDbContext _context;

        public PropertyDescriptorBusiness(IMreDbContext context)
        {
            _context = context;
        }

        public List<PropertyDescriptor> GetMineralPropertyDescriptors()
        {
            return _context.PropertyDescriptorsList.Where(pd => pd.ParentType == ParentTypeEnum.Mineral).ToList();
        }

        public List<PropertyDescriptor> GetMeasuredItemPropertyDescriptors()
        {
            return _context.PropertyDescriptorsList.Where(pd => pd.ParentType == ParentTypeEnum.MeasuredItem).ToList();
        }
    }
}
