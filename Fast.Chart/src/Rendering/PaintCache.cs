namespace Fast.Chart.Rendering;

using SkiaSharp;

using System;

/// <summary>
/// Per-thread reusable paints, so the software path doesn't allocate a paint and a dash
/// effect per series per frame. Callers must set everything they care about on every use
/// (the accessors mutate the cached instance).
/// </summary>
internal static class PaintCache
{
    /// <summary>
    /// Shared dash effects are created once for all threads and never disposed.
    /// </summary>
    public static readonly SKPathEffect Dash = SKPathEffect.CreateDash([5f, 4f], 0f);
    public static readonly SKPathEffect ShortDash = SKPathEffect.CreateDash([4f, 3f], 0f);

    /// <summary>
    /// Each thread gets its own instances, so concurrent renders never fight over colour or width;
    /// the same thread reusing a paint overwrites earlier settings.
    /// </summary>
    [ThreadStatic]
    private static SKPaint? _stroke;

    [ThreadStatic]
    private static SKPaint? _fill;

    [ThreadStatic]
    private static SKPathBuilder? _path;

    /// <summary>Reusable path builder, reset and ready to fill.</summary>
    public static SKPathBuilder Path()
    {
        var p = _path ??= new SKPathBuilder();
        p.Reset();
        return p;
    }

    /// <summary>Stroke paint with width and dash effect applied (antialiased).</summary>
    public static SKPaint Stroke(SKColor color, float width = 1f, bool dashed = false)
    {
        return Stroke(color, width, dashed ? Dash : null);
    }

    /// <summary>Stroke paint with an explicit dash effect (or none).</summary>
    public static SKPaint Stroke(SKColor color, float width, SKPathEffect? dash)
    {
        var p = _stroke ??= new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeCap = SKStrokeCap.Round,
        };
        p.Color = color;
        p.StrokeWidth = width;
        // Clearing the path effect when no dash is given stops a previous dashed use from leaking
        // into this stroke.
        p.PathEffect = dash;
        return p;
    }

    /// <summary>Solid fill paint. Defaults to SrcOver blending.</summary>
    public static SKPaint Fill(SKColor color, SKBlendMode blend = SKBlendMode.SrcOver)
    {
        var p = _fill ??= new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        p.Color = color;
        // Blend mode is reset every call so a previous caller's mode never carries over.
        p.BlendMode = blend;
        return p;
    }
}
