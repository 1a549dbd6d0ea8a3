// Stand-in for the Prism UI engine: the panels whose content the engine or the host draws (movies, models, web pages, shaders).
using System.Globalization;
using System.Numerics;

namespace Prism.UI;

/// <summary>A playing movie, as a movie texture gives it.</summary>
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
    int Ended { get; }
}

public enum MovieState { Stopped, Playing, Paused }

/// <summary>
/// Shows the movie its "src" names, which it controls through the IUiMoviePlayer the texture is: "autoplay", "loop",
/// "volume", "muted", "playing" (true plays, false pauses) and "seek" (seconds). When painted it raises "onplay" and "onpause" as the
/// player's state changes and "onended" when it reports a new end. Deleted, it stops its movie.
/// </summary>
public class Movie : Panel
{
    string? _src;
    IUiMoviePlayer? _player;
    bool _autoplay, _loop, _muted;
    bool? _playing;
    float _volume = 1;
    MovieState _state;
    int _ended;

    public override void SetProperty(string name, object? value)
    {
        var on = value is true or "true" or "1";
        switch (name = name.ToLowerInvariant())
        {
            case "src": _src = value?.ToString(); _player = null; Image.Show(this, _src); break;
            case "autoplay": _autoplay = on; break;
            case "loop": _loop = on; if (_player is not null) _player.Loop = on; break;
            case "muted": _muted = on; if (_player is not null) _player.Muted = on; break;
            case "volume":
                if (!float.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out _volume)) _volume = 1;
                if (_player is not null) _player.Volume = _volume;
                break;
            case "playing":
                _playing = on;
                if (on) _player?.Play(); else _player?.Pause();
                break;
            case "seek":
                if (double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) _player?.Seek(seconds);
                break;
            default:
                base.SetProperty(name, value);
                if (name == "style") Image.Show(this, _src);
                break;
        }
    }

    protected override void OnDeleted() => _player?.Stop();

    protected override void OnPaint(UiDrawList list)
    {
        if (_player is null)
        {
            if (_src is null || FindRootPanel()?.LoadTexture(this, _src) is not IUiMoviePlayer player) return;
            _player = player;
            player.Loop = _loop;
            player.Volume = _volume;
            player.Muted = _muted;
            _state = MovieState.Stopped;
            _ended = player.Ended;
            if (_playing ?? _autoplay) player.Play();
        }
        var state = _player.State;
        if (state != _state)
        {
            _state = state;
            if (state != MovieState.Stopped) DeferredEvents.Post(this, new PanelEvent(state == MovieState.Playing ? "onplay" : "onpause"));
        }
        var ended = _player.Ended;
        if (ended == _ended) return;
        _ended = ended;
        if (ended != 0) DeferredEvents.Post(this, new PanelEvent("onended"));
    }
}

/// <summary>A 3D model the engine draws into the panel's box; its properties stay on it as attributes.</summary>
public class ModelPanel : Panel;

/// <summary>
/// A web page the engine draws into the panel's box. Presses, releases, the wheel and moves over it, and keys and characters while
/// it has the focus, go to Input: mouse positions in pixels from the panel's corner, the button, wheel delta, key or character as data.
/// </summary>
public class WebView : Panel, ITextInput
{
    /// <summary>The cursor the page asks for, as a CSS cursor name.</summary>
    public string? PageCursor { get; set; }
    public Action<WebInputKind, int, int, int, string?>? Input { get; set; }
    /// <summary>Whether the page has a text field focused.</summary>
    public bool WantsTextInput { get; set; }
    /// <summary>Where the page's caret is, in the page's pixels.</summary>
    public (int X, int Y, int Height) PageCaret { get; set; }
    public string? Composition { get; set; }
    public int CompositionCaret { get; set; }
    /// <summary>The page's caret from the panel's corner while the page wants text, else empty.</summary>
    public UiRect CaretRect => WantsTextInput ? new(Box.Rect.X + PageCaret.X, Box.Rect.Y + PageCaret.Y, 0, PageCaret.Height) : default;

    protected override void OnEvent(PanelEvent e)
    {
        switch (e)
        {
            case MousePanelEvent { Name: "onmousedown" or "onmouseup" } mouse:
                Mouse(mouse.Name == "onmousedown" ? WebInputKind.MouseDown : WebInputKind.MouseUp, mouse.ScreenPosition, (int)mouse.Button);
                break;
            case MousePanelEvent { Name: "onmousewheel" } wheel:
                Mouse(WebInputKind.MouseWheel, wheel.ScreenPosition, (int)wheel.WheelDelta);
                break;
            case KeyPanelEvent key:
                Input?.Invoke(key.Name == "onkeydown" ? WebInputKind.KeyDown : WebInputKind.KeyUp, 0, 0, (int)key.Key, null);
                break;
        }
    }

    internal void Mouse(WebInputKind kind, Vector2 screen, int data)
        => Input?.Invoke(kind, (int)(screen.X - Box.Rect.X), (int)(screen.Y - Box.Rect.Y), data, null);
}

/// <summary>
/// A panel a pixel shader draws: its shader parameters come from its properties; it paints a box whose image is the texture
/// its "prism-shader://" key loads, which FromKey finds it by.
/// </summary>
public class ScreenSpace : Panel
{
    static int s_count;
    static readonly Dictionary<string, WeakReference<ScreenSpace>> s_live = [];
    readonly Dictionary<string, string> _params = new(StringComparer.Ordinal);
    readonly string _key;

    public ScreenSpace()
    {
        lock (s_live)
        {
            _key = "prism-shader://" + ++s_count;
            s_live[_key] = new(this);
        }
        AddStyleSheet(ControlStyles.Sheet);
        Image.Show(this, _key);
    }

    /// <summary>The screen space a "prism-shader://" key names, while it is alive.</summary>
    public static ScreenSpace? FromKey(string key)
    {
        lock (s_live)
        {
            if (!s_live.TryGetValue(key, out var weak)) return null;
            if (weak.TryGetTarget(out var space) && !space.IsDeleted) return space;
            s_live.Remove(key);
            return null;
        }
    }

    /// <summary>Whether a (lower-case) name is a shader parameter: shader, material, pixshader, basetexture, texture1..7, blend, tint, time, c#, c#_x..w.</summary>
    public static bool IsParameter(string name)
    {
        if (name is "shader" or "material" or "pixshader" or "basetexture" or "blend" or "tint" or "time") return true;
        if (name.Length == 8 && name.StartsWith("texture", StringComparison.Ordinal)) return name[7] is >= '1' and <= '7';
        if (name.Length < 2 || name[0] != 'c') return false;
        var under = name.IndexOf('_');
        var digits = under < 0 ? name.AsSpan(1) : name.AsSpan(1, under - 1);
        return digits.Length > 0 && !digits.ContainsAnyExceptInRange('0', '9')
            && (under < 0 || under == name.Length - 2 && name[^1] is 'x' or 'y' or 'z' or 'w');
    }

    public IReadOnlyDictionary<string, string> Params => _params;
    /// <summary>Moves on whenever Params change.</summary>
    public int ParamsVersion { get; private set; }
    /// <summary>What the host keeps on the element (its resolved shader).</summary>
    public object? HostState { get; set; }

    /// <summary>A shader parameter (its name lower-cased) is kept in Params, an empty value taking it out; anything else goes to the panel.</summary>
    public override void SetProperty(string name, object? value)
    {
        var key = name.ToLowerInvariant();
        if (!IsParameter(key))
        {
            base.SetProperty(name, value);
            if (key == "style") Image.Show(this, _key);
            return;
        }
        var text = value?.ToString() ?? "";
        if (text == _params.GetValueOrDefault(key, "")) return;
        if (text.Length == 0) _params.Remove(key);
        else _params[key] = text;
        ParamsVersion++;
        ImageChanged();
    }
}
