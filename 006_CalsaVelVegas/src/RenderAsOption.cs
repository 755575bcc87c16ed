/*
 * Enumerations for the render dialog: the six modes the commands open it in, its filter categories
 * and its option switches.
 */
using System.Windows.Controls.Primitives;
using System.Windows;

namespace CalsaVel.Vegas
{
  public enum RenderAsType
  {
    RAT_DEFAULT,
    RAT_AUDIO_ONLY,
    RAT_VIDEO_ONLY,
    RAT_PRERENDER,
    RAT_TO_NEW_TAKE,
    RAT_TO_NEW_TRACK
  }

  public enum RenderAsFilterType
  {
    RAFT_FAVORITES = 0,
    RAFT_MATCH_PROJECT,
    RAFT_AUDIO,
    RAFT_VIDEO,
    RAFT_AUDIO_CHANNELS,
    RAFT_AUDIO_SAMPLE_RATE,
    RAFT_VIDEO_FRAME_RATE,
    RAFT_VIDEO_FRAME_SIZE,
    RAFT_VIDEO_ASPECT_RATIO,
    RAFT_VIDEO_FIELD_ORDER,
    RAFT_360_COMPATIBLE_OUTPUT,
    RAFT_HDR_COMPATIBLE_OUTPUT
  }

  public enum RenderAsOption
  {
    RAO_RENDER_LOOP_REGION = 0,
    RAO_STRETCH_TO_FILL,
    RAO_USE_PROJECT_ROTATION,
    RAO_SAVE_PROJECT_MARKERS,
    RAO_SAVE_PROJECT_PATH,
    RAO_GENERATE_LOUDNESS_LOG,
    RAO_USE_MULTICHANNEL_MAPPINGS,
    RAO_SWAP_PROXIES,
    RAO_REFRAME,
    /// <summary>
    /// Not an option itself but the count of the entries before it, 9, which holds only while it
    /// stays last and the others keep counting up from 0.
    /// </summary>
    RAO_NUM_OF_OPTIONS
  }
}
