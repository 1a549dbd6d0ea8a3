using System.IO.Compression;

namespace Prism.Host.Input;

/// <summary>Names glyphs as <c>input://</c> and resolves them against the prompt pack.</summary>
internal static class InputGlyphs
{
    /// <summary>Scheme that names a prompt-pack glyph in an image URL.</summary>
    public const string Scheme = "input://";

    /// <summary>The platforms a pad can be shown as, in display order.</summary>
    public static readonly string[] Pads = ["xbox", "playstation", "switch", "steamdeck"];

    /// <summary>
    /// Opened once on first use and never disposed, since the cached entries read from it for the
    /// rest of the process.
    /// </summary>
    private static ZipArchive? sZip;
    /// <summary>
    /// Stays null until the first lookup opens the pack; after that it is never rebuilt, even when
    /// the resource was missing and the map came out empty.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry>? sEntries;

    /// <summary>
    /// Guards the lazy open, the entry map and the byte cache, because ZipArchive entries cannot be
    /// read from several threads at once.
    /// </summary>
    private static readonly object sLock = new();
    /// <summary>
    /// Keyed by the lowercased glyph name, so each SVG is inflated only once per process.
    /// </summary>
    private static readonly Dictionary<string, byte[]> sRead = new(StringComparer.Ordinal);
    /// <summary>
    /// Built before sKeys and sPadKeys by field order, which is fine since BuildPadButtons reads
    /// only Pads, declared above it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> sPadButtons = BuildPadButtons();

    /// <summary>Keyboard key and mouse element → glyph stem, in any case.</summary>
    private static readonly Dictionary<string, string> sKeys = BuildKeys();

    /// <summary>
    /// Input name → logical pad element, which each platform's table then maps to its own stem. Covers the engine's
    /// <c>JOY#</c>, <c>POV_</c> and axis names and Steam Input's <c>SC_</c> names.
    /// </summary>
    private static readonly Dictionary<string, string> sPadKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["JOY1"] = "south",
        ["JOY2"] = "east",
        ["JOY3"] = "west",
        ["JOY4"] = "north",
        ["JOY5"] = "lb",
        ["JOY6"] = "rb",
        ["JOY7"] = "back",
        ["JOY8"] = "start",
        ["JOY9"] = "ls",
        ["JOY10"] = "rs",
        ["POV_UP"] = "dpad_up",
        ["POV_RIGHT"] = "dpad_right",
        ["POV_DOWN"] = "dpad_down",
        ["POV_LEFT"] = "dpad_left",
        ["X AXIS POS"] = "stick_l_right",
        ["X AXIS NEG"] = "stick_l_left",
        ["Y AXIS POS"] = "stick_l_down",
        ["Y AXIS NEG"] = "stick_l_up",
        ["U AXIS POS"] = "stick_r_right",
        ["U AXIS NEG"] = "stick_r_left",
        ["R AXIS POS"] = "stick_r_down",
        ["R AXIS NEG"] = "stick_r_up",
        ["Z AXIS POS"] = "lt",
        ["Z AXIS NEG"] = "rt",
        // Steam Input action names.
        ["SC_A"] = "south",
        ["SC_B"] = "east",
        ["SC_X"] = "west",
        ["SC_Y"] = "north",
        ["SC_DPAD_UP"] = "dpad_up",
        ["SC_DPAD_RIGHT"] = "dpad_right",
        ["SC_DPAD_DOWN"] = "dpad_down",
        ["SC_DPAD_LEFT"] = "dpad_left",
        ["SC_LEFT_BUMPER"] = "lb",
        ["SC_RIGHT_BUMPER"] = "rb",
        ["SC_LEFT_TRIGGER"] = "lt",
        ["SC_RIGHT_TRIGGER"] = "rt",
        ["SC_AXIS_L_TRIGGER"] = "lt",
        ["SC_AXIS_R_TRIGGER"] = "rt",
        ["SC_SELECT"] = "back",
        ["SC_START"] = "start",
        ["SC_STEAM"] = "guide",
        ["SC_LEFT_GRIP"] = "l4",
        ["SC_RIGHT_GRIP"] = "r4",
        ["SC_LEFT_PAD_TOUCH"] = "lpad",
        ["SC_LEFT_PAD_CLICK"] = "lpad",
        ["SC_RIGHT_PAD_TOUCH"] = "rpad",
        ["SC_RIGHT_PAD_CLICK"] = "rpad",
        ["SC_LPAD_UP"] = "lpad_up",
        ["SC_LPAD_RIGHT"] = "lpad_right",
        ["SC_LPAD_DOWN"] = "lpad_down",
        ["SC_LPAD_LEFT"] = "lpad_left",
        ["SC_RPAD_UP"] = "rpad_up",
        ["SC_RPAD_RIGHT"] = "rpad_right",
        ["SC_RPAD_DOWN"] = "rpad_down",
        ["SC_RPAD_LEFT"] = "rpad_left",
        // Trackpad directions reached as an axis show the same glyphs as the pad's own directions.
        ["SC_LPAD_AXIS_UP"] = "lpad_up",
        ["SC_LPAD_AXIS_RIGHT"] = "lpad_right",
        ["SC_LPAD_AXIS_DOWN"] = "lpad_down",
        ["SC_LPAD_AXIS_LEFT"] = "lpad_left",
        ["SC_RPAD_AXIS_UP"] = "rpad_up",
        ["SC_RPAD_AXIS_RIGHT"] = "rpad_right",
        ["SC_RPAD_AXIS_DOWN"] = "rpad_down",
        ["SC_RPAD_AXIS_LEFT"] = "rpad_left",
    };

    /// <summary>
    /// Every keyboard stem begins "keyboard_", every mouse stem "mouse_"; a stem with no matching
    /// file in the pack is rejected later by ForKey.
    /// </summary>
    private static Dictionary<string, string> BuildKeys()
    {
        Dictionary<string, string> keys = new(StringComparer.OrdinalIgnoreCase);

        for (char letter = 'a'; letter <= 'z'; letter++)
        {
            keys[letter.ToString()] = "keyboard_" + letter;
        }

        for (char digit = '0'; digit <= '9'; digit++)
        {
            keys[digit.ToString()] = "keyboard_" + digit;
        }

        for (int number = 1; number <= 12; number++)
        {
            // F1 to F12 become keyboard_f1 to keyboard_f12; the case-insensitive comparer also
            // lets "f1" match.
            keys["F" + number] = "keyboard_f" + number;
        }

        // Named and punctuation keys, each to the glyph it shows.
        (string Key, string Glyph)[] punctuation =
        [
            ("[", "bracket_open"),
            ("]", "bracket_close"),
            ("SEMICOLON", "semicolon"),
            ("'", "apostrophe"),
            ("`", "tilde"),
            (",", "comma"),
            (".", "period"),
            ("/", "slash_forward"),
            ("\\", "slash_back"),
            ("-", "minus"),
            ("=", "equals"),
            ("ENTER", "enter"),
            ("SPACE", "space"),
            ("BACKSPACE", "backspace"),
            ("TAB", "tab"),
            ("CAPSLOCK", "capslock"),
            ("NUMLOCK", "numlock"),
            ("ESCAPE", "escape"),
            ("SCROLLLOCK", "scroll_lock"),
            ("INS", "insert"),
            ("DEL", "delete"),
            ("HOME", "home"),
            ("END", "end"),
            ("PGUP", "page_up"),
            ("PGDN", "page_down"),
            ("PAUSE", "pause"),
            ("SHIFT", "shift"),
            ("RSHIFT", "shift"),
            ("ALT", "alt"),
            ("RALT", "alt"),
            ("CTRL", "ctrl"),
            ("RCTRL", "ctrl"),
            ("LWIN", "win"),
            ("RWIN", "win"),
            ("UPARROW", "arrow_up"),
            ("LEFTARROW", "arrow_left"),
            ("DOWNARROW", "arrow_down"),
            ("RIGHTARROW", "arrow_right"),
            ("CAPSLOCKTOGGLE", "capslock"),
            ("NUMLOCKTOGGLE", "numlock"),
            ("SCROLLLOCKTOGGLE", "scroll_lock"),
            ("KP_INS", "insert"),
            ("KP_END", "end"),
            ("KP_DOWNARROW", "arrow_down"),
            ("KP_PGDN", "page_down"),
            ("KP_LEFTARROW", "arrow_left"),
            ("KP_5", "5"),
            ("KP_RIGHTARROW", "arrow_right"),
            ("KP_HOME", "home"),
            ("KP_UPARROW", "arrow_up"),
            ("KP_PGUP", "page_up"),
            ("KP_SLASH", "slash_forward"),
            ("KP_MULTIPLY", "asterisk"),
            ("KP_MINUS", "minus"),
            ("KP_PLUS", "numpad_plus"),
            ("KP_ENTER", "numpad_enter"),
            ("KP_DEL", "delete"),
        ];

        foreach ((string key, string glyph) in punctuation)
        {
            // Several keys share one glyph, such as SHIFT and RSHIFT or KP_HOME and HOME, so one
            // stem can come from many keys.
            keys[key] = "keyboard_" + glyph;
        }

        keys["MOUSE1"] = "mouse_left";
        keys["MOUSE2"] = "mouse_right";
        keys["MOUSE3"] = "mouse_scroll";
        keys["MOUSE4"] = "mouse_side_back";
        keys["MOUSE5"] = "mouse_side_forward";
        keys["MWHEELUP"] = "mouse_scroll_up";
        keys["MWHEELDOWN"] = "mouse_scroll_down";

        return keys;
    }

    /// <summary>
    /// Builds a map from platform to logical element to stem. An element a platform lacks has no
    /// entry, so ForKey returns null for it rather than borrowing another platform's art.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> BuildPadButtons()
    {
        Dictionary<string, Dictionary<string, string>> pads = new(StringComparer.OrdinalIgnoreCase);

        foreach (string pad in Pads)
        {
            pads[pad] = new(StringComparer.OrdinalIgnoreCase);
        }

        // Each platform's face buttons by position; Nintendo's layout swaps A with B and X with Y.
        void Face(string pad, string south, string east, string west, string north)
        {
            pads[pad]["south"] = south;
            pads[pad]["east"] = east;
            pads[pad]["west"] = west;
            pads[pad]["north"] = north;
        }

        Face("xbox", "xbox_button_a", "xbox_button_b", "xbox_button_x", "xbox_button_y");
        Face("playstation", "playstation_button_cross", "playstation_button_circle", "playstation_button_square", "playstation_button_triangle");
        // Positions stay fixed and the labels move: the south button on Switch is B.
        Face("switch", "switch_button_b", "switch_button_a", "switch_button_y", "switch_button_x");
        Face("steamdeck", "steamdeck_button_a", "steamdeck_button_b", "steamdeck_button_x", "steamdeck_button_y");

        // Shoulders, triggers and menu buttons by platform. An empty stem means the platform has no such button.
        (string Action, string Xbox, string PlayStation, string Switch, string SteamDeck)[] others =
        [
            ("lb", "xbox_lb", "playstation_trigger_l1", "switch_button_l", "steamdeck_button_l1"),
            ("rb", "xbox_rb", "playstation_trigger_r1", "switch_button_r", "steamdeck_button_r1"),
            ("lt", "xbox_lt", "playstation_trigger_l2", "switch_button_zl", "steamdeck_button_l2"),
            ("rt", "xbox_rt", "playstation_trigger_r2", "switch_button_zr", "steamdeck_button_r2"),
            ("back", "xbox_button_view", "playstation5_button_create", "switch_button_minus", "steamdeck_button_view"),
            ("start", "xbox_button_menu", "playstation5_button_options", "switch_button_plus", "steamdeck_button_options"),
            ("guide", "xbox_guide", "", "switch_button_home", "steamdeck_button_guide"),
            ("l4", "", "", "", "steamdeck_button_l4"),
            ("r4", "", "", "", "steamdeck_button_r4"),
        ];

        foreach ((string action, string xbox, string playstation, string switchButton, string steamDeck) in others)
        {
            foreach ((string pad, string stem) in new[] { ("xbox", xbox), ("playstation", playstation), ("switch", switchButton), ("steamdeck", steamDeck) })
            {
                // A platform without the button gets no entry rather than an empty stem, which
                // would never exist in the pack.
                if (stem.Length > 0)
                {
                    pads[pad][action] = stem;
                }
            }
        }

        // D-pad and stick directions and stick presses follow one naming pattern in every pack.
        string[] sides = ["up", "down", "left", "right"];

        foreach (string pad in Pads)
        {
            foreach (string side in sides)
            {
                // For example, "playstation" with "up" gives playstation_dpad_up,
                // playstation_stick_l_up and playstation_stick_r_up.
                pads[pad]["dpad_" + side] = pad + "_dpad_" + side;
                pads[pad]["stick_l_" + side] = pad + "_stick_l_" + side;
                pads[pad]["stick_r_" + side] = pad + "_stick_r_" + side;
            }

            pads[pad]["ls"] = pad + "_stick_l_press";
            pads[pad]["rs"] = pad + "_stick_r_press";
        }

        // Only the Steam Deck has trackpads.
        pads["steamdeck"]["lpad"] = "steamdeck_trackpad_l";
        // On the other platforms, lpad and rpad inputs find no stem, so they show no glyph.
        pads["steamdeck"]["rpad"] = "steamdeck_trackpad_r";

        foreach (string side in sides)
        {
            pads["steamdeck"]["lpad_" + side] = "steamdeck_trackpad_l_" + side;
            pads["steamdeck"]["rpad_" + side] = "steamdeck_trackpad_r_" + side;
        }

        return pads;
    }

    /// <summary>The platform the caller named, as one the prompt pack has. An unrecognised or empty name falls back to the first, Xbox.</summary>
    public static string NormalizePad(string? pad) =>
        Pads.FirstOrDefault(p => string.Equals(p, pad?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? Pads[0];

    /// <summary>
    /// Must only be read while holding sLock, because the first read opens the archive and fills
    /// sZip and sEntries.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> Entries
    {
        get
        {
            if (sEntries is not null)
            {
                return sEntries;
            }

            Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.Ordinal);
            // A missing resource gives an empty map, so every lookup then reports no glyph and
            // nothing throws.
            Stream? stream = typeof(InputGlyphs).Assembly.GetManifestResourceStream("InputPrompts");

            if (stream is not null)
            {
                sZip = new ZipArchive(stream, ZipArchiveMode.Read);

                foreach (ZipArchiveEntry entry in sZip.Entries)
                {
                    if (entry.Name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                    {
                        // Drops ".svg" and lowercases, so "Xbox_A.svg" is stored as "xbox_a". Only
                        // the file name counts, so same-named files in two folders collide and the
                        // later one wins.
                        entries[entry.Name[..^4].ToLowerInvariant()] = entry;
                    }
                }
            }

            return sEntries = entries;
        }
    }

    /// <summary>Every glyph name the pack ships, without its <c>.svg</c>.</summary>
    public static IReadOnlyCollection<string> Names
    {
        get
        {
            lock (sLock)
            {
                // Copied under the lock so the caller never enumerates the shared dictionary.
                return Entries.Keys.ToArray();
            }
        }
    }

    /// <summary>Whether the prompt pack ships the named glyph.</summary>
    public static bool Exists(string glyph)
    {
        lock (sLock)
        {
            return Entries.ContainsKey(glyph.ToLowerInvariant());
        }
    }

    /// <summary>The SVG a glyph name maps to, or <see langword="null"/> when the pack has no such glyph. Read once and kept.</summary>
    public static byte[]? Read(string glyph)
    {
        // Lowercased before both lookups, to match how Entries and sRead store their keys.
        glyph = glyph.ToLowerInvariant();

        lock (sLock)
        {
            if (sRead.TryGetValue(glyph, out byte[]? cached))
            {
                return cached;
            }

            if (!Entries.TryGetValue(glyph, out ZipArchiveEntry? entry))
            {
                return null;
            }

            using Stream stream = entry.Open();
            using MemoryStream buffer = new();
            stream.CopyTo(buffer);
            // The copy is made while the lock is held, since ZipArchive streams are not safe to
            // use concurrently.
            return sRead[glyph] = buffer.ToArray();
        }
    }

    /// <summary>The pack glyph a key stands for, or <see langword="null"/> when it has no artwork. <paramref name="pad"/> picks the platform (<see cref="NormalizePad"/>); <paramref name="colored"/> and <paramref name="outline"/> the artwork's two selectors.</summary>
    public static string? ForKey(string? key, string? pad = null, bool outline = false, bool colored = false)
    {
        // A key of only whitespace trims to empty and yields null.
        key = key?.Trim();

        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        string? stem = null;

        // Keyboard and mouse names are tried first; pad names are tried only when no key matches.
        if (sKeys.TryGetValue(key, out string? keyboard))
        {
            stem = keyboard;
        }
        else if (sPadKeys.TryGetValue(key, out string? padButton))
        {
            // An unknown pad falls back to xbox, so a pad name always resolves against some
            // platform.
            Dictionary<string, string> buttons = sPadButtons[NormalizePad(pad)];

            if (buttons.TryGetValue(padButton, out string? padStem))
            {
                stem = padStem;
            }
        }

        // The artwork has to exist, or there is no glyph.
        if (stem is null || !Exists(stem))
        {
            return null;
        }

        if (colored)
        {
            // The coloured variant, where the pack has one.
            string coloredStem = stem.Replace("_button_", "_button_color_", StringComparison.Ordinal);

            if (coloredStem != stem && Exists(coloredStem))
            {
                stem = coloredStem;
            }
        }

        // Applied after colouring, so both together look for a name like
        // xbox_button_color_a_outline, and fall back to the plain coloured stem when the pack
        // lacks it.
        if (outline && Exists(stem + "_outline"))
        {
            stem += "_outline";
        }

        return stem;
    }

    /// <summary>The glyph name an image URL names, or <see langword="null"/> when it is an ordinary one to fetch.</summary>
    public static string? GlyphOfUrl(string url)
    {
        if (!url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Lowercased before the character check, so uppercase input passes the filter below as
        // lowercase.
        string name = url[Scheme.Length..].Trim().ToLowerInvariant();

        if (name.EndsWith(".svg", StringComparison.Ordinal))
        {
            name = name[..^4];
        }

        // Only lowercase letters, digits and the underscore are accepted, so the name only ever resolves inside the prompt pack.
        return name.Length > 0 && name.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') ? name : null;
    }
}
