/*
 * Groups the end members read for one solid solution and derives a single display colour from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  internal class SolidSolutionEntry
  {
    public SolidSolutionEntry()
    {
      EndMembers = new List<MineralEndMember>();
    }

    public Guid SolidSolutionId { get; set; }
    public string SolidSolutionName { get; set; }
    public List<MineralEndMember> EndMembers { get; }

    public Color SolidSolutionAverageColour => ComputeAverageColour();

    /// <summary>
    /// Adds each channel divided by the member count, then rounds with Math.Round's default to-even
    /// rule. Red (255,0,0) and blue (0,0,255) each contribute 127.5, so the result is (128,0,128).
    /// An empty list gives opaque black.
    /// </summary>
    private Color ComputeAverageColour()
    {
      double r_Channel = 0.0;
      double g_Channel = r_Channel;
      double b_Channel = r_Channel;
      foreach (var n in EndMembers)
      {
        r_Channel += n.Colour.R / (double)EndMembers.Count;
        g_Channel += n.Colour.G / (double)EndMembers.Count;
        b_Channel += n.Colour.B / (double)EndMembers.Count;
      }

      return Color.FromArgb((int)Math.Round(r_Channel), (int)Math.Round(g_Channel), (int)Math.Round(b_Channel));
    }
  }
}
