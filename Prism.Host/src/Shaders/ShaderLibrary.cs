using System.Collections.Concurrent;
using System.Text;
using Prism.Diagnostics;

namespace Prism.Host.Shaders;

/// <summary>
/// The host's shader registry: compiled pixel shader programs loaded from the game tree, shader definitions
/// registered from Lua, and VMT materials, resolved per element into what the GPU draws.
/// </summary>
internal sealed class ShaderLibrary
{
    /// <summary>
    /// Texture slots per element: slot 0 is the base texture, slots 1 to 7 are `texture1` to
    /// `texture7`.
    /// </summary>
    public const int Slots = 8;
    public const int MaxNameLength = 128;

    /// <summary>Reads a file from a search path ("GAME"); null when it is missing.</summary>
    public Func<string, string, byte[]?>? ReadFile { get; init; }
    /// <summary>
    /// Called with a fresh handle and the shader bytecode. Handles start at 1, so 0 can mean "no
    /// program".
    /// </summary>
    public Action<int, byte[]>? Create { get; init; }
    /// <summary>
    /// Called once per loaded handle, from Clear only.
    /// </summary>
    public Action<int>? Release { get; init; }

    /// <summary>Bumped whenever definitions or the loaded programs and materials change, so cached
    /// resolutions go stale.</summary>
    public int Version { get; private set; }

    /// <summary>The programs that loaded.</summary>
    public int ProgramCount => _programs.Count(p => p.Value.Handle != 0);

    /// <summary>One program per shader name, cached so a shader several elements share is uploaded once;
    /// its resource is freed only in <see cref="Clear"/>.</summary>
    private readonly Dictionary<string, LoadedProgram> _programs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the exact name Lua registered, so case matters here, unlike for programs and
    /// materials.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _definitions = new(StringComparer.Ordinal);
    /// <summary>
    /// Failures are cached along with successes, so a missing or bad material is read from disk
    /// once per Clear.
    /// </summary>
    private readonly Dictionary<string, (Dictionary<string, string>? Params, string? Error)> _materials = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Messages already logged. A message repeats only after Clear, or when the combined error text
    /// differs.
    /// </summary>
    private readonly HashSet<string> _reported = new();private int _nextHandle;

    /// <summary>A shader name as the game tree stores it: letters, digits and "_ - / .", at most
    /// <see cref="MaxNameLength"/> chars. Anything that could climb out of the tree is rejected (null).</summary>
    public static string? NormaliseName(string name)
    {
        // Backslashes are made forward slashes first, so the prefix check and the ".." check see
        // one separator.
        name = name.Trim().Replace('\\', '/');

        // A full path or file name is trimmed to the bare shader name.
        if (name.StartsWith("shaders/fxc/", StringComparison.OrdinalIgnoreCase))
            name = name["shaders/fxc/".Length..];
        // The prefix and suffix are stripped once each, so "shaders/fxc/x.vcs" and "x" both become
        // "x".
        if (name.EndsWith(".vcs", StringComparison.OrdinalIgnoreCase))
            name = name[..^".vcs".Length];

        // Rejected after trimming, so a name that is only "shaders/fxc/.vcs" ends up empty and
        // fails here.
        if (name.Length is 0 or > MaxNameLength
            || name.Contains("..") || name.StartsWith('/')
            || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '/' or '.'))
            return null;

        return name;
    }

    /// <summary>
    /// The program behind a `$pixshader` name — GAME tree only, loaded once per shader name and kept as a
    /// resource until <see cref="Clear"/>. 0 and an error when it can't be used.
    /// </summary>
    public int Program(string name, out string? error)
    {
        string? resolved = NormaliseName(name);
        if (resolved is null)
        {
            error = $"\"{name}\" isn't a shader name (letters, digits, _ - / .)";
            return 0;
        }

        // Failed loads are cached too, so a bad name costs one read until Clear.
        if (!_programs.TryGetValue(resolved, out var loaded))
        {
            loaded = Load(resolved);
            _programs[resolved] = loaded;
        }
        error = loaded.Error;
        return loaded.Handle;
    }

    private LoadedProgram Load(string name)
    {
        // The path is built only from a name that passed NormaliseName.
        string path = $"shaders/fxc/{name}.vcs";
        byte[]? data = ReadFile?.Invoke("GAME", path);
        if (data is null)
            return new LoadedProgram { Error = $"{path} wasn't found" };

        byte[]? program = VcsFile.Bytecode(data, out string? reason, out _);
        if (program is null)
            return new LoadedProgram { Error = $"{path}: {reason}" };
        // Only pixel shaders are accepted. A vertex shader is refused before any handle is taken.
        if (!VcsFile.IsPixelShader(program))
            return new LoadedProgram { Error = $"{path} is a vertex shader (ScreenSpace takes a $pixshader)" };

        // The handle is taken only on success, so a failed load never uses up a number.
        int handle = ++_nextHandle;
        Create?.Invoke(handle, program);
        return new LoadedProgram { Handle = handle, Model = VcsFile.Model(program) };
    }

    /// <summary>
    /// Lua's RegisterShader: `key=value` lines, kept for the parameters ScreenSpace knows.
    /// Bumps the version so elements re-resolve against it.
    /// </summary>
    public void Define(string name, string text)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        // A line without '=' or starting with '=' is skipped. For a duplicate key the last one
        // wins.
        foreach (string line in text.Split('\n'))
        {
            int separator = line.IndexOf('=');
            if (separator <= 0)
                continue;
            // Keys are lower-cased but values are kept as written. "Texture0=x" becomes
            // "basetexture".
            string key = line[..separator].Trim().ToLowerInvariant();
            // "texture0" is another name for the base texture.
            if (key == "texture0") key = "basetexture";
            string value = line[(separator + 1)..].Trim();
            // A definition can't name another shader.
            if (key != "shader" && Prism.UI.ScreenSpace.IsParameter(key) && value.Length > 0)
                parameters[key] = value;
        }
        // Registering a name again replaces its definition as a whole.
        _definitions[name] = parameters;
        Version++;
    }

    public IReadOnlyDictionary<string, string>? Definition(string name) => _definitions.GetValueOrDefault(name);

    /// <summary>
    /// A VMT material, cached by path and reduced to the parameters the GPU packs (<see cref="FromMaterial"/>).
    /// </summary>
    public IReadOnlyDictionary<string, string>? Material(string name, out string? error)
    {
        // Material names are normalised like shader names, so "materials/a.vmt" and "a" share one
        // cache entry.
        string path = name.Trim().Replace('\\', '/');
        if (path.StartsWith("materials/", StringComparison.OrdinalIgnoreCase))
            path = path["materials/".Length..];
        if (path.EndsWith(".vmt", StringComparison.OrdinalIgnoreCase))
            path = path[..^".vmt".Length];

        if (_materials.TryGetValue(path, out var cached))
        {
            error = cached.Error;
            return cached.Params;
        }

        var resolved = LoadMaterial(path);
        _materials[path] = resolved;
        error = resolved.Error;
        return resolved.Params;
    }

    private (Dictionary<string, string>? Params, string? Error) LoadMaterial(string path)
    {
        // Limits are checked on the stripped path, so a name with the prefix and suffix still gets
        // 256 chars.
        if (path.Length == 0 || path.Length > 256 || path.Contains("..") || path.StartsWith('/'))
            return (null, $"\"{path}\" isn't a material path");

        byte[]? data = ReadFile?.Invoke("GAME", $"materials/{path}.vmt");
        if (data is null)
            return (null, $"materials/{path}.vmt wasn't found");

        var material = VmtFile.Parse(data, out string? reason);
        if (material is null)
            return (null, $"materials/{path}.vmt: {reason}");
        // Only the ScreenSpace shaders are taken. Any other VMT shader is an error, not an empty
        // parameter set.
        if (material.Shader is not ("screenspace_general" or "screenspace_general_8tex"))
            return (null, $"materials/{path}.vmt uses {material.Shader}, not screenspace_general");

        return (FromMaterial(material.Params), null);
    }

    /// <summary>
    /// A VMT's parameters the GPU understands: `$pixshader`, `$basetexture` and `$texture1`..`$texture7` as texture
    /// sources, `$c0_x`-style constants, plus the blend flags folded into the one `blend` mode.
    /// </summary>
    internal static Dictionary<string, string> FromMaterial(Dictionary<string, string> vmt)
    {
        bool Flag(string flag) => vmt.TryGetValue(flag, out string? v)
            && v.Trim() is "1" or "true";

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string key, string value) in vmt)
        {
            // A bare "$" or a key without '$' is skipped. The stored key drops the '$'.
            if (!key.StartsWith('$') || key.Length <= 1)
                continue;
            string name = key[1..];
            if (name == "pixshader")
            {
                parameters["pixshader"] = value;
                continue;
            }
            // Only `texture1` to `texture7` count, so "texture8" and "texture10" are dropped.
            if (name is "basetexture" || (name.StartsWith("texture", StringComparison.Ordinal) && name.Length == 8 && name[7] is >= '1' and <= '7'))
            {
                parameters[name] = TextureSource(value);
                continue;
            }
            // Constants need an underscore here, so a whole-vector `$c0` from a VMT is not carried
            // over.
            if (name.Length >= 4 && name[0] == 'c' && name.Contains('_') && Prism.UI.ScreenSpace.IsParameter(name))
                parameters[name] = value;
        }

        // Overlay wins over additive. Additive together with `$alpha_blend` falls back to "alpha".
        parameters["blend"] = Flag("$alpha_blend_color_overlay") ? "premultiplied"
            : Flag("$additive") && !Flag("$alpha_blend") ? "additive"
            : "alpha";
        return parameters;
    }

    /// <summary>
    /// A VMT texture value as the GPU source it names: the framebuffer aliases become the backdrop, anything else
    /// a `game://materials/{path}.vtf` path.
    /// </summary>
    internal static string TextureSource(string texture)
    {
        string path = texture.Trim().Replace('\\', '/');
        // Any name starting with "_rt_FullFrameFB", such as "_rt_FullFrameFB1", reads the
        // backdrop. The power-of-two name must match exactly.
        if (path.StartsWith("_rt_FullFrameFB", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("_rt_PowerOfTwoFB", StringComparison.OrdinalIgnoreCase))
            return "backdrop";
        if (!path.EndsWith(".vtf", StringComparison.OrdinalIgnoreCase))
            path += ".vtf";
        return "game://materials/" + path;
    }

    /// <summary>
    /// The element's parameters, resolved: shader definition, materials and its own parameters merged into the
    /// program, texture sources, constants, blend and tint. Cached on the element until its parameters or the library change.
    /// </summary>
    public Resolved Resolve(Prism.UI.ScreenSpace element)
    {
        // The cache is valid only if both the element's parameters and the library are unchanged.
        // Either version change rebuilds it.
        if (element.HostState is Resolved existing
            && existing.ParamsVersion == element.ParamsVersion
            && existing.LibraryVersion == Version)
            return existing;

        var resolved = new Resolved { ParamsVersion = element.ParamsVersion, LibraryVersion = Version };
        // It is stored before resolving. Program below can load a shader but never bumps Version,
        // so the stamp stays current.
        element.HostState = resolved;

        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        var errors = new List<string>();
        void Merge(IReadOnlyDictionary<string, string> from)
        {
            foreach ((string key, string value) in from)
                merged[key] = value;
        }
        void MergeMaterial(IReadOnlyDictionary<string, string> from)
        {
            if (from.TryGetValue("material", out string? path))
            {
                var material = Material(path, out string? materialError);
                if (material is not null)
                    Merge(material);
                else
                    errors.Add(materialError!);
            }
        }

        // Precedence, lowest to highest: the definition's material, the definition, the element's
        // material, the element's own parameters.
        if (element.Params.TryGetValue("shader", out string? shaderName))
        {
            var definition = Definition(shaderName);
            if (definition is not null)
            {
                MergeMaterial(definition);
                Merge(definition);
            }
            else
            {
                errors.Add($"no shader \"{shaderName}\" is registered (prism.RegisterShader)");
            }
        }
        // The element's own "material" key replaces the definition's material values for any keys
        // they share.
        MergeMaterial(element.Params);
        Merge(element.Params);
        // These are routing keys, not shader inputs, so they are dropped after merging.
        merged.Remove("material");
        merged.Remove("shader");

        if (merged.TryGetValue("pixshader", out string? program))
        {
            resolved.Program = Program(program, out string? programError);
            if (programError is not null)
                errors.Add(programError);
        }
        else if (errors.Count == 0)
        {
            errors.Add("no pixshader");
        }

        resolved.Sources[0] = merged.GetValueOrDefault("basetexture");
        for (int slot = 1; slot < Slots; slot++)
            resolved.Sources[slot] = merged.GetValueOrDefault($"texture{slot}");

        // Whole vectors (`c0`) first, then single components (`c0_x`, `c0_y`...) on top.
        var constants = new SortedDictionary<int, System.Numerics.Vector4>();
        foreach ((string key, string value) in merged)
        {
            // Keys must begin with a 'c' and a digit to be parsed, so "color" is never read as a
            // constant.
            if (key.Length >= 2 && key[0] == 'c' && char.IsAsciiDigit(key[1]))
            {
                int under = key.IndexOf('_');
                // For "c12" the slot is 12. For "c3_x" it is 3, read from between the 'c' and the
                // '_'.
                // Anything but digits there, as in "c1a_x", is not a constant.
                if (!int.TryParse(under < 0 ? key.AsSpan(1) : key.AsSpan(1, under - 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int slot))
                    continue;
                // Only whole vectors are set in this first pass. Setting c0 gives up the automatic
                // time in c0.
                if (under < 0)
                {
                    constants[slot] = ParseVector(value);
                    if (slot == 0) resolved.AutoTime = false;
                }
            }
        }
        foreach ((string key, string value) in merged)
        {
            int under = key.IndexOf('_');
            // Any key of a 'c', digits, '_' and a component lands here, so "color_x" and "c3_" are
            // not constants. A component other than x, y, z or w leaves the vector unchanged but
            // still creates the slot.
            if (key.Length >= 2 && key[0] == 'c' && under >= 0 && under + 1 < key.Length
                && int.TryParse(key.AsSpan(1, under - 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int slot))
            {
                // A component without a whole vector starts from zero. For example, "c2_y=5" alone
                // gives (0, 5, 0, 0).
                var vector = constants.GetValueOrDefault(slot);
                float param = ParseFloat(value);
                switch (key[under + 1])
                {
                    case 'x': vector.X = param; break;
                    case 'y': vector.Y = param; break;
                    case 'z': vector.Z = param; break;
                    case 'w': vector.W = param; break;
                }
                constants[slot] = vector;
                // Only c0.x turns off the automatic time, since c0.y to c0.w can be set alongside
                // it.
                if (slot == 0 && key[under + 1] == 'x') resolved.AutoTime = false;
            }
        }
        // An explicit "time" key overrides any constant, in either direction.
        if (merged.TryGetValue("time", out string? time))
            resolved.AutoTime = time.Trim() is not ("off" or "false" or "0");
        // SortedDictionary makes the constants come out in ascending slot order.
        foreach ((int slot, var vector) in constants)
            resolved.Constants.Add((slot, vector));

        resolved.Blend = merged.GetValueOrDefault("blend")?.Trim().ToLowerInvariant() switch
        {
            "opaque" => 1,
            "additive" => 2,
            "premultiplied" => 3,
            _ => 0,
        };
        // A tint that fails to parse falls back to white rather than keeping some other value.
        if (merged.TryGetValue("tint", out string? tint))
            resolved.Tint = Prism.UI.UiColor.Parse(tint) ?? Prism.UI.UiColor.White;

        if (errors.Count > 0)
        {
            resolved.Error = string.Join("; ", errors);
            // Only new message text is logged, so an element resolving every frame with the same
            // fault warns once.
            if (_reported.Add(resolved.Error))
                Log.Warning($"prism: ScreenSpace: {resolved.Error}\n");
        }
        return resolved;
    }

    /// <summary>Up to four floats separated by whitespace, commas or brackets (`[]`, `{}`).</summary>
    private static System.Numerics.Vector4 ParseVector(string text)
    {
        var vector = System.Numerics.Vector4.Zero;
        int component = 0;
        foreach (string part in text.Split([' ', ',', '\t', '[', ']', '{', '}'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Parts past the fourth are ignored. Missing parts stay 0, so "1,2" gives (1, 2, 0,
            // 0).
            if (component >= 4)
                break;
            vector[component++] = ParseFloat(part);
        }
        return vector;
    }

    /// <summary>
    /// A float with the invariant separator, whatever the locale. Anything unparsable or non-finite is 0.
    /// </summary>
    private static float ParseFloat(string text)
    {
        if (!float.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value)
            || !float.IsFinite(value))
            return 0f;
        return value;
    }

    /// <summary>Releases every program and forgets definitions and materials; bumps the version so every element re-resolves.</summary>
    public void Clear()
    {
        // Handle 0 marks a failed load and was never created, so only real handles are released.
        foreach (var program in _programs.Values)
            if (program.Handle != 0)
                Release?.Invoke(program.Handle);
        _programs.Clear();
        _materials.Clear();
        _definitions.Clear();
        _reported.Clear();
        // Bumping the version makes every cached Resolved stale, even though its program handle is
        // now freed.
        Version++;
    }

    /// <summary>
    /// Parameters as text: one `key=value` per line, newlines inside values turned into spaces.
    /// </summary>
    public static string Serialise(IEnumerable<KeyValuePair<string, string>> parameters)
    {
        var builder = new StringBuilder();
        foreach ((string key, string value) in parameters)
            builder.Append(key).Append('=').Append(value.Replace('\n', ' ')).Append('\n');
        return builder.ToString();
    }

    private sealed class LoadedProgram
    {
        public int Handle;
        public string Model = "";
        public string? Error;
    }

    /// <summary>An element's parameters, resolved into the parts uploaded each frame.</summary>
    internal sealed class Resolved
    {
        public int Program;
        /// <summary>
        /// Null means the slot has no texture source.
        /// </summary>
        public readonly string?[] Sources = new string?[Slots];
        public readonly List<(int Slot, System.Numerics.Vector4 Value)> Constants = [];
        public bool AutoTime = true;
        /// <summary>
        /// 0 is alpha, 1 opaque, 2 additive, 3 premultiplied.
        /// </summary>
        public float Blend;
        public Prism.UI.UiColor Tint = Prism.UI.UiColor.White;
        public string? Error;
        /// <summary>
        /// Set to -1 so no real version matches; element versions are assumed to be 0 or above.
        /// </summary>
        public int ParamsVersion = -1, LibraryVersion = -1;
    }
}
