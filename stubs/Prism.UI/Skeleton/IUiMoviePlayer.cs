// Stand-in for the Prism UI engine: a plain skeleton, to be filled in.
using System.Numerics;

namespace Prism.UI;

public interface IUiMoviePlayer
{
    void Play();
    void Pause();
    void Stop();
    void Seek(double seconds);
    bool Loop { set; }
    float Volume { set; }
    bool Muted { set; }
    MovieState State { get; }
    double Position { get; }
    double Duration { get; }
    int Ended { get; }
    int Sound { get; }
}
