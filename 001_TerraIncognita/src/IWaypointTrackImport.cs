/*
 * Contract for readers that turn a waypoint or track file into a changeset.
 */
using System.Windows.Forms;

namespace TerraIncognita
{
  interface IWaypointTrackImport
  {
    string FileExtension { get; }
    string Description { get; }

    bool IsForWaypoint { get; }
    bool IsForTrack { get; }

    WptTrack.stChangeset LoadFile(string filename);
  }
}
