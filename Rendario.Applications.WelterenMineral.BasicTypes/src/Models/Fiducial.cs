using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// These are created be the APT process based on custom xml in the tilesetcatalog table.
    /// </summary>
    [Table("Fiducials")]
    public class Fiducial
    {
        /// <summary>
        /// Warning, parameterless constructor is only used during nhiberate mapping, use the main constructor for normal code.  Nhibernate does not use the constructor, but RavenDb does :|.  Its easiest to just propagate the change here.
        /// </summary>
        [Obsolete]
        protected Fiducial()
        {
        }

        /// <summary>
        /// Each call makes a new key, so nothing stops two fiducials with the same name in one tile
        /// set.
        /// </summary>
        public static Fiducial Create(Guid tileSetId, string name, double x, double y, double z, double r, double t)
        {
            var fiducial = new Fiducial();
            fiducial.Id = DatabaseGuidFactory.NextSequentialGuid();
            fiducial.TileSetId = tileSetId;
            fiducial.Name = name;
            fiducial.X = (double?)x;
            fiducial.Y = (double?)y;
            fiducial.Z = (double?)z;
            fiducial.R = (double?)r;
            fiducial.T = (double?)t;
            return fiducial;
        }

        /// <summary>
        /// No Key attribute here, unlike most models in this set, so the key has to come from
        /// mapping conventions.
        /// </summary>
        public virtual Guid Id { get; protected set; }
        public virtual Guid TileSetId { get; protected set; }
        public virtual string Name { get; protected set; }
        public virtual double? X { get; protected set; }
        public virtual double? Y { get; protected set; }
        public virtual double? Z { get; protected set; }
        public virtual double? R { get; protected set; }
        public virtual double? T { get; protected set; }
    }
}
