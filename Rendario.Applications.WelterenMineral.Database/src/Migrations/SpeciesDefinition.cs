/*
 * Describes one species range: a name, an ordered polygon of points and two flags, with the points
 * also exposed as JSON text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  internal class SpeciesDefinition
  {
    /// <summary>
    /// Round-trips the points through JSON and throws ArgumentException if the count or any point
    /// differs, so every definition is known to encode without loss. Null points give empty text,
    /// and the check is skipped.
    /// </summary>
    public SpeciesDefinition(string name, IEnumerable<Point> points, bool impossible = false, bool entireRange = false)
    {
      Name = name;
      Vertices = points?.ToList();
      Impossible = impossible;
      EntireRange = entireRange;
      var deserializedVertices = JsonConvert.DeserializeObject<List<Point>>(JsonEncodedVertices);
      if (Vertices == null && deserializedVertices == null) return;
      if (deserializedVertices.Count != Vertices.Count) throw new ArgumentException();
      for (var i = 0; i < deserializedVertices.Count; i++)
      {
        if (deserializedVertices[i] != Vertices[i]) throw new ArgumentException();
      }
    }

    public override string ToString()
    {
      return $"{Name}: {JsonEncodedVertices}, Impossible:{Impossible}, EntireRangeFlag:{EntireRange}";
    }

    public string Name { get; }

    public List<Point> Vertices { get; }

    public string JsonEncodedVertices
    {
      get
      {
        if (Vertices == null) return string.Empty;
        return JsonConvert.SerializeObject(Vertices);
      }
    }

    public bool Impossible { get; }

    public bool EntireRange { get; }
  }
}
