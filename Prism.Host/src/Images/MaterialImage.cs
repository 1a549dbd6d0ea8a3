using Prism.UI;

namespace Prism.Host.Images;

/// <summary>
/// A live in-game material, as a <see cref="UiTexture"/> a UI image can show. The renderer draws it into a target and records
/// where here.
/// </summary>
internal sealed class MaterialImage : UiTexture
{
    public const int DefaultSize = 256;

    private ImageLibrary _library;

    /// <summary>
    /// Kept here for the library to read and write; this class never reads it itself.
    /// </summary>
    internal int DrawnStamp;

    // The size a card wants drawn.
    internal float WantWidth;
    internal float WantHeight;

    public MaterialImage(int id, string material, ImageLibrary library)
    {
        _library = library;
        Id = id;
        Material = material;
    }

    /// <inheritdoc/>
    public override int Width => DefaultSize;

    /// <inheritdoc/>
    public override int Height => DefaultSize;

    /// <summary>The id the renderer keys this material's target by.</summary>
    public int Id { get; }

    /// <summary>The material name this texture shows.</summary>
    public string Material { get; }

    /// <summary>The target the last drawn frame went into, or 0 before one draws.</summary>
    public int Handle { get; private set; }

    /// <summary>The target pixel width the last drawn frame filled, or 0 before one draws.</summary>
    public int TargetWidth { get; private set; }

    /// <summary>The target pixel height the last drawn frame filled, or 0 before one draws.</summary>
    public int TargetHeight { get; private set; }

    /// <summary>The view width the last drawn frame spanned.</summary>
    public int ViewWidth { get; private set; }

    /// <summary>The view height the last drawn frame spanned.</summary>
    public int ViewHeight { get; private set; }

    /// <summary>Whether any frame has drawn yet.</summary>
    public bool Ready => Handle != 0;

    /// <summary>
    /// Records where and at what size the renderer drew this material, which is what <see cref="Handle"/> and the pixel size
    /// resolve to from then on.
    /// </summary>
    public void SetTarget(int handle, int targetWidth, int targetHeight, int viewWidth, int viewHeight)
    {
        // A target with no pixels to sample is no target at all.
        bool usable = handle != 0 && targetWidth > 0 && targetHeight > 0 && viewWidth > 0 && viewHeight > 0;

        // Any zero or negative size makes the target unusable, so Ready goes false and every size
        // reads 0.
        Handle = usable ? handle : 0;

        if (!usable)
        {
            TargetWidth = 0;
            TargetHeight = 0;
            ViewWidth = 0;
            ViewHeight = 0;
            return;
        }

        TargetWidth = targetWidth;
        TargetHeight = targetHeight;
        ViewWidth = viewWidth;
        ViewHeight = viewHeight;
    }

    /// <summary>Tells the library the size this material was last drawn at.</summary>
    public void MarkDrawn(float width, float height) => _library.NoteMaterialDrawn(this, width, height);
}
