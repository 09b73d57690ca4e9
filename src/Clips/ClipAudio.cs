namespace EvsaZo.Clips;

/// <summary>What plays over a clip. The clip captures whatever is on the machine's audio output:
/// the music player, the game's own sound, or nothing.</summary>
public static class ClipAudio
{
  /// <summary>
  /// Plain lowercase strings compared by exact value.
  /// </summary>
  public const string Music = "music";
  public const string Game = "game";
  public const string None = "none";
}
