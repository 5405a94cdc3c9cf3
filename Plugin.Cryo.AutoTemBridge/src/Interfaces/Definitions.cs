/*
 * Defines the data contracts passed over the AutoTEM bridge service: a lamella site's milling
 * status, the site and project definitions, a site's normalized place in its tile image, and the
 * fault details. Values are set through constructors and exposed through data-member properties
 * with private setters. SiteDefinition compares all of its fields for equality but hashes only its
 * guid, so equal definitions always share a hash code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SALTypes = Rendario.Applications.SAL;

namespace Plugin.Cryo.AutoTemBridge.Interfaces
{
    /// <summary>
    /// Where a lamella site is in its milling.
    /// </summary>
    [DataContract]
    public enum ELamellaStatus
    {
        [EnumMember] NotStarted,
        [EnumMember] InProgress,
        [EnumMember] Finished,
        [EnumMember] Failed
    }

    /// <summary>
    /// A lamella site: its annotation layer's guid and name, the grid it lies on, its position (mechanical stage
    /// coordinates), whether it is enabled and its status. Two definitions are equal when all of these are.
    /// </summary>
    [DataContract]
    public class SiteDefinition : IEquatable<SiteDefinition>
    {
        /// <summary>
        /// Nothing is checked here; null names, grid names or positions are stored as given.
        /// </summary>
        public SiteDefinition(Guid guid, string name, string gridName, SALTypes.Position position,
                              SALTypes.CoordinateSystem coordinateSystem, bool enabled, ELamellaStatus status)
        {
            Guid = guid;
            Name = name;
            GridName = gridName;
            Position = position;
            CoordinateSystem = coordinateSystem;
            Enabled = enabled;
            Status = status;
        }

        [DataMember] public Guid Guid { get; private set; }
        [DataMember] public string Name { get; private set; }
        [DataMember] public string GridName { get; private set; }
        [DataMember] public SALTypes.Position Position { get; private set; }
        [DataMember] public SALTypes.CoordinateSystem CoordinateSystem { get; private set; }
        [DataMember] public bool Enabled { get; private set; }
        [DataMember] public ELamellaStatus Status { get; private set; }

        public bool Equals(SiteDefinition other)
        {
            // The static object.Equals call treats two null positions as equal and a null on one
            // side only as unequal, while the string == comparisons are ordinal.
            return other != null && Guid == other.Guid && Name == other.Name && GridName == other.GridName
                   && Equals(Position, other.Position) && CoordinateSystem == other.CoordinateSystem
                   && Enabled == other.Enabled && Status == other.Status;
        }

        /// <summary>
        /// The as cast yields null for null or any non-SiteDefinition object, so both make Equals
        /// return false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as SiteDefinition);

        /// <summary>
        /// Equal definitions always have the same guid, so hashing only the guid keeps the hash
        /// code consistent with Equals.
        /// </summary>
        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>
    /// The open project, its lock and its sites.
    /// </summary>
    [DataContract]
    public class ProjectDefinition
    {
        public ProjectDefinition(Guid guid, string name, bool isLocked, List<SiteDefinition> sites)
        {
            Guid = guid;
            Name = name;
            IsLocked = isLocked;
            // The list is kept by reference, so adding to or removing from it after construction
            // changes this definition's Sites.
            Sites = sites;
        }

        [DataMember] public Guid Guid { get; private set; }
        [DataMember] public string Name { get; private set; }
        [DataMember] public bool IsLocked { get; private set; }
        [DataMember] public List<SiteDefinition> Sites { get; private set; }
    }

    /// <summary>
    /// Where a site lies in the tile image under it (0..1 across and down), and that image's metadata.
    /// </summary>
    [DataContract]
    public class SiteImageData
    {
        /// <summary>
        /// Neither value is checked against the 0..1 range; for example, 0.5 and 0.5 mark the image
        /// centre.
        /// </summary>
        public SiteImageData(double normalizedXPos, double normalizedYPos, string metadata)
        {
            NormalizedXPos = normalizedXPos;
            NormalizedYPos = normalizedYPos;
            Metadata = metadata;
        }

        [DataMember] public double NormalizedXPos { get; private set; }
        [DataMember] public double NormalizedYPos { get; private set; }
        [DataMember] public string Metadata { get; private set; }
    }

    /// <summary>
    /// This fault and the two after it carry only the site guid given to their constructors.
    /// </summary>
    [DataContract]
    public class SiteNotFoundFault
    {
        public SiteNotFoundFault(Guid guid)
        {
            Guid = guid;
        }

        [DataMember] public Guid Guid { get; private set; }
    }

    [DataContract]
    public class SiteImageNotFoundFault
    {
        public SiteImageNotFoundFault(Guid guid)
        {
            Guid = guid;
        }

        [DataMember] public Guid Guid { get; private set; }
    }

    [DataContract]
    public class SiteImageStreamFault
    {
        public SiteImageStreamFault(Guid guid)
        {
            Guid = guid;
        }

        [DataMember] public Guid Guid { get; private set; }
    }

    /// <summary>
    /// This fault holds no data; its type alone tells the client that no project is open.
    /// </summary>
    [DataContract]
    public class NoProjectFault
    {
    }
}
