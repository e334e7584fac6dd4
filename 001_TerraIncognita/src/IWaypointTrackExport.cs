/*
 * Contract for writers that save a changeset of waypoints or tracks to a file.
 */
namespace TerraIncognita
{
  interface IWaypointTrackExport
  {
    string FileExtension { get; }
    string Description { get; }

    bool IsForWaypoint { get; }
    bool IsForTrack { get; }

    void SaveFile(string filename, WptTrack.stChangeset chSet);
  }
}
