/*
 * Holds one end member of a solid solution, its id, name and colour, as read by the migrations.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  internal class MineralEndMember
  {
    public Guid Id { get; set; }
    public string Name { get; set; }
    public Color Colour { get; set; }
  }
}
