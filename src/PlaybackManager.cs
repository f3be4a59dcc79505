using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the log rows of a playback. GridManager releases the data and removes this component
/// when the grid changes.
/// </summary>
public class PlaybackManager : MonoBehaviour
{
    public List<string> playbackData = new List<string>();
    //------------------------------------------------------------------------------------------

    public void ReleasePlaybackData()
    {
        playbackData.Clear();
    }
    //------------------------------------------------------------------------------------------
}
