/*
 * Plain data holder for a version string, an availability flag and a list of note strings.
 */
using System.Collections.Generic;

public class UpdateResponse
{
    public string LatestVersion { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public List<string> VersionNotes { get; set; }
}
