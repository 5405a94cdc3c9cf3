/*
 * A named group of mineral id strings; construction assigns a fresh Guid, which a deserialized Id
 * replaces.
 */
namespace Welteren.Configuration.Model
{
    using System;

    public class TernaryEndMember
    {
        public TernaryEndMember()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string[] MineralIds { get; set; }
    }
}
