using Prism.Host.Native;
using Prism.UI;
using System.Diagnostics;
using System.Threading;

namespace Prism.Host.Images;

/// <summary>
/// A movie the native backend decodes and uploads, exposed to a UI image through <see cref="IUiMoviePlayer"/>. Controlling it
/// calls back into the backend.
/// </summary>
internal sealed class NativeMovie : NativeTexture, IUiMoviePlayer
{
    private ImageLibrary _library;
    /// <summary>
    /// 0 until the first MarkDrawn, so SecondsSinceDrawn is very large for a movie never drawn.
    /// </summary>
    private long _drawn;

    public NativeMovie(int handle, int width, int height, ImageLibrary library) : base(handle, width, height)
    {
        _library = library;
    }

    /// <summary>Set for a movie whose playback the library manages itself.</summary>
    public bool AutoManaged { get; init; }

    /// <summary>Whether autoplay is playing this movie.</summary>
    public bool AutoPlaying { get; set; }

    /// <summary>Records that the renderer is still drawing this movie.</summary>
    public void MarkDrawn() => Volatile.Write(ref _drawn, Stopwatch.GetTimestamp());

    /// <summary>How long, in seconds, since the renderer last drew this movie.</summary>
    public double SecondsSinceDrawn => (double)(Stopwatch.GetTimestamp() - Volatile.Read(ref _drawn)) / Stopwatch.Frequency;

    /// <summary>Starts or resumes playback.</summary>
    public void Play() => _library.MovieControl?.Invoke(Handle, MovieOp.Play, 0);

    /// <summary>Stops playback where it is.</summary>
    public void Pause() => _library.MovieControl?.Invoke(Handle, MovieOp.Pause, 0);

    /// <summary>Stops playback.</summary>
    public void Stop() => _library.MovieControl?.Invoke(Handle, MovieOp.Stop, 0);

    /// <summary>Moves the playhead.</summary>
    public void Seek(double seconds) => _library.MovieControl?.Invoke(Handle, MovieOp.Seek, seconds);

    /// <summary>Whether to return to the first frame at the end rather than stopping on the last.</summary>
    public bool Loop { set => _library.MovieControl?.Invoke(Handle, MovieOp.Loop, value ? 1 : 0); }

    /// <summary>Playback volume.</summary>
    public float Volume { set => _library.MovieControl?.Invoke(Handle, MovieOp.Volume, value); }

    /// <summary>Whether playback is muted.</summary>
    public bool Muted { set => _library.MovieControl?.Invoke(Handle, MovieOp.Muted, value ? 1 : 0); }

    /// <summary>
    /// Each property read below asks the backend again, so values read one after another may come
    /// from different moments. Without a status callback, every field reads 0.
    /// </summary>
    private MovieStatus Status => _library.MovieStatus?.Invoke(Handle) ?? default;

    /// <summary>Where playback is.</summary>
    public MovieState State => (MovieState)Math.Clamp(Status.State, 0, 2);

    /// <summary>The playhead, in seconds from the start.</summary>
    public double Position => Status.Position;

    /// <summary>The length in seconds.</summary>
    public double Duration => Status.Duration;

    /// <summary>How the movie last stopped, as the backend reports it.</summary>
    public int Ended => (int)Status.Ended;

    /// <summary>The audio the movie plays through, as the backend reports it.</summary>
    public int Sound => Status.Audio;
}
