using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvsaZo.Clips;

/// <summary>The operations the clip manager needs from a hosting app's recorder. OBS is the first
/// implementation (obs-websocket); other hosts can be added behind the same interface.</summary>
public interface IRecorder : System.IDisposable
{
  /// <summary>
  /// Identifies the host. Across members, a null result means the host could not be queried and
  /// must not be read as false or empty. A true from Start or Stop only means the request was
  /// accepted, so confirm the state with IsRecordingAsync.
  /// </summary>
  string Name { get; }

  /// <summary>Connects to the host. Returns false when it isn't running or unreachable.</summary>
  Task<bool> ConnectAsync(CancellationToken token);

  /// <summary>Whether the host is recording. null when it can't be determined.</summary>
  Task<bool?> IsRecordingAsync(CancellationToken token);

  /// <summary>Whether the host is streaming. null when it can't be determined.</summary>
  Task<bool?> IsStreamingAsync(CancellationToken token);

  /// <summary>Starts a recording. Returns true when the host accepted the request.</summary>
  Task<bool> StartRecordingAsync(CancellationToken token);

  /// <summary>Stops the recording. Returns true when the host accepted the request.</summary>
  Task<bool> StopRecordingAsync(CancellationToken token);

  /// <summary>Name of the scene currently in use on the host. null when it can't be read.</summary>
  Task<string?> CurrentSceneAsync(CancellationToken token);

  /// <summary>Names of the scenes the host has, for mapping a session kind onto one. null when it
  /// can't be read.</summary>
  Task<List<string>?> ListScenesAsync(CancellationToken token);

  /// <summary>Puts the host onto the named scene. Returns true when it is now that scene.</summary>
  Task<bool> SetSceneAsync(string name, CancellationToken token);

  /// <summary>The folder the host records to — where finished clips end up. null when it can't be read.</summary>
  Task<string?> RecordDirectoryAsync(CancellationToken token);
}
