/*
 * Defines the binary contract between the managed host and the native library. It holds a version
 * constant, a table of unmanaged function pointers, numeric opcodes and query kinds, and structs
 * that cross the boundary by pointer. Per frame, FrameArgs carries pointers to command bytes,
 * InputRecord entries, an event buffer, a QuadInstance buffer and RootRange entries, with their
 * counts and timings. Because of this, field order, field types and enum values are all part of
 * the contract.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Prism.Host.Native;

internal static class Abi
{
    public const uint Version = 26;
    public const uint AnyRoot = 0xFFFF_FFFF;
}

/// <summary>Function table shared with the native library. Field order is the ABI.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct NativeApi
{
    public uint Version;
    public uint Size;
    /// <summary>
    /// Every entry is a Cdecl function pointer; buffers and strings cross as a pointer plus an int
    /// length, never as managed objects.
    /// </summary>
    public delegate* unmanaged[Cdecl]<int, byte*, int, void> Log;
    public delegate* unmanaged[Cdecl]<byte*, byte*, int, byte*, int, int> ReadFile;
    public delegate* unmanaged[Cdecl]<int, int, int, float*, int, void> GlyphData;
    public delegate* unmanaged[Cdecl]<byte*, int, int> ClipboardGet;
    public delegate* unmanaged[Cdecl]<byte*, int, void> ClipboardSet;
    public delegate* unmanaged[Cdecl]<int, int, int, byte*, void> TextureData;
    public delegate* unmanaged[Cdecl]<int, void> TextureRelease;
    public delegate* unmanaged[Cdecl]<byte*, int, float*, float*, int> SvgSize;
    public delegate* unmanaged[Cdecl]<byte*, int, int, int, byte*, int, int> SvgRenderSlot;
    public delegate* unmanaged[Cdecl]<byte*, int, int*, int*, int> EngineTextureSlot;
    public delegate* unmanaged[Cdecl]<ulong, int, byte*, int, int*, int*, int> SteamAvatar;
    /// <summary>
    /// MovieStatus is passed by pointer here, so its sequential layout is part of the call
    /// signature.
    /// </summary>
    public delegate* unmanaged[Cdecl]<int, byte*, int, MovieStatus*, byte*, int, int> MovieOpenSlot;
    public delegate* unmanaged[Cdecl]<int, int, double, void> MovieControlSlot;
    public delegate* unmanaged[Cdecl]<int, MovieStatus*, int> MovieStatusSlot;
    public delegate* unmanaged[Cdecl]<int, byte*, int, void> ShaderCreate;
    public delegate* unmanaged[Cdecl]<int, void> ShaderRelease;
    public delegate* unmanaged[Cdecl]<byte*, int, int*, int*, int*, int> WebpInfo;
    public delegate* unmanaged[Cdecl]<byte*, int, int, byte*, long, int*, int> WebpDecode;
    /// <summary>The lowest avatar level (0 to 2) the host asks SteamAvatar for.</summary>
    public uint AvatarMinLevel;
}

/// <summary>
/// The enum is backed by ushort with explicit numbers, so each code keeps its value whatever the
/// declaration order; 21 has no member.
/// </summary>
internal enum Op : ushort
{
    CreateRoot = 1, CreatePanel = 2, Remove = 3, AddClass = 4, RemoveClass = 5,
    SetClass = 6, SetStyle = 7, AddStyleSheet = 8, SetText = 9, SetAttribute = 10,
    SetInlineStyle = 11, AddStyleSheetText = 12, RegisterStyles = 13, SetParent = 14,
    ClearStyle = 15, Focus = 16, SetValue = 17, SetRootOptions = 18, SetProperty = 19,
    RegisterImage = 20, SetPaint = 22, SetOption = 23, LoadFonts = 24, SetWorldOptions = 25,
    SetWorldCursor = 26, RegisterShader = 27, SetGlyphOverride = 28, SetEmojiFont = 29,
    SetRootOrder = 30, SetMaterialImage = 31, SetCacheDirectory = 32,
}

/// <summary>
/// Play is 1 and the rest count up: Pause 2, Stop 3, Seek 4, Loop 5, Volume 6, Muted 7.
/// </summary>
public enum MovieOp { Play = 1, Pause, Stop, Seek, Loop, Volume, Muted }

/// <summary>Movie decoder state.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MovieStatus
{
    /// <summary>
    /// Sequential offsets: the four ints fill bytes 0-15, Position sits at 16, Duration at 24,
    /// Ended and Loops at 32 and 36, and Frames at 40, making 48 bytes in all.
    /// </summary>
    public int State;
    public int Width, Height, Audio;
    public double Position;
    public double Duration;
    public uint Ended, Loops;
    public ulong Frames;
}

/// <summary>Per-frame data exchanged with the native library.</summary>
public unsafe struct FrameArgs
{
    /// <summary>
    /// C# structs default to sequential layout, so this field order fixes the offsets even without
    /// an attribute.
    /// </summary>
    public uint Size;
    public byte* Commands;
    public int CommandBytes;
    public int ScreenWidth, ScreenHeight;
    public double Time;
    public InputRecord* Inputs;
    public int InputCount;
    public InputFlags InputFlags;
    public byte* Events;
    public int EventCapacity, EventBytes, EventsNeeded;
    public FrameOutFlags OutFlags;
    public QuadInstance* Quads;
    public int QuadCapacity, QuadCount, QuadsNeeded, QuadsSkipped;
    public int PanelCount;
    public float ManagedMs, LayoutMs, PaintMs;
    public int GlyphQuads;
    public float TextMs;
    public ushort* Composition;
    public int CompositionLength;
    public int CompositionCaret;
    public float CaretX, CaretY, CaretHeight;
    public int Cursor;
    public uint MouseRoot, KeyRoot;
    public RootRange* Ranges;
    public int RangeCapacity, RangeCount;
}

/// <summary>
/// Each member is a distinct power of two, so values combine by bitwise OR.
/// </summary>
[Flags]
public enum RootFlags : uint
{
    None = 0, Popup = 1, Displays = 2, Draws = 4, World = 8, Overlay = 16,
}

public struct RootRange
{
    public uint Id;
    public int First;
    public int Count;
    public RootFlags Flags;
}

/// <summary>
/// Pack = 4 keeps every field 4-byte aligned. Seven Vector4 fields (112 bytes), five uints (20) and
/// ClipRadii (16) make 148 bytes per instance.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct QuadInstance
{
    public Vector4 Rect;
    public Vector4 Xform0, Xform1;
    public Vector4 Clip;
    public Vector4 Radii;
    public Vector4 Border;
    public Vector4 Extra;
    public uint Color;
    public uint BorderLeft, BorderTop, BorderRight, BorderBottom;
    public Vector4 ClipRadii;
}

[Flags]
public enum FrameOutFlags : uint
{
    None = 0,
    WantsMouse = 1,
    WantsKeyboard = 2,
    PopupActive = 4,
    EscapeDismisses = 8,
}

[Flags]
public enum InputFlags : uint
{
    None = 0,
    CursorVisible = 1,
    MouseAllowed = 2,
    KeyboardAllowed = 4,
}

/// <summary>
/// 12 bytes: Kind and Code as ushorts at offsets 0 and 2, then A and B as ints at 4 and 8.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct InputRecord
{
    public ushort Kind;
    public ushort Code;
    public int A;
    public int B;
}

internal static class MouseButtonKind
{
    public const int Press = 0, DoubleClick = 1, UseKey = 2;
}

/// <summary>
/// Starts at 1 and counts up: Cursor 1, MouseButton 2, Wheel 3, Key 4, Char 5.
/// </summary>
internal enum InputKind : ushort { Cursor = 1, MouseButton, Wheel, Key, Char }

internal enum QueryKind
{
    /// <summary>
    /// Ordinary queries run from 1 to 8; inspection queries start at 100.
    /// </summary>
    ComputedStyle = 1, Bounds, Value, Focused, Attribute, HitTest, InputGlyph, MaterialImages,
    InspectTree = 100, InspectDescribe = 101, InspectPanelAt = 102, InspectHighlight = 103, InspectEdit = 104,
}
