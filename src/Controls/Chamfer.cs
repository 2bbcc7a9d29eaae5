/*
 * Draws a card behind a single child: the layout overrides inset the child by Padding alone, and
 * OnRender builds one closed outline from the actual size, fills and strokes it, then paints the
 * accent strip on top. Cut and Radius are clamped at render time to fit the current size, so any
 * value is accepted. Brush, Cut and Radius changes only redraw; Padding changes trigger a new
 * measure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalteLix.Controls;

/// <summary>
/// A card: background and a one-pixel border drawn with the top-right and bottom-left corners cut
/// by <see cref="Cut"/> and the other two rounded by <see cref="Radius"/>, an optional
/// <see cref="Accent"/> edge on the leading side, and <see cref="Padding"/> around its child.
/// </summary>
public sealed class Chamfer : Decorator
{
    public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(nameof(Background),
        typeof(Brush), typeof(Chamfer), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register(nameof(BorderBrush),
        typeof(Brush), typeof(Chamfer), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty AccentProperty = DependencyProperty.Register(nameof(Accent),
        typeof(Brush), typeof(Chamfer), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(nameof(Cut),
        typeof(double), typeof(Chamfer), new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(nameof(Radius),
        typeof(double), typeof(Chamfer), new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register(nameof(Padding),
        typeof(Thickness), typeof(Chamfer), new FrameworkPropertyMetadata(new Thickness(), FrameworkPropertyMetadataOptions.AffectsMeasure));

    public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public Brush BorderBrush { get => (Brush)GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
    public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public double Cut { get => (double)GetValue(CutProperty); set => SetValue(CutProperty, value); }
    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    /// <summary>
    /// Only Padding is reserved; the border and the 3-pixel accent take no room, so with zero
    /// Padding the child covers them. Without a child the desired size is the padding total.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        Thickness p = Padding;
        double w = p.Left + p.Right, h = p.Top + p.Bottom;
        if (Child == null) return new Size(w, h);
        // Clamped at zero so padding wider than the offered space never hands the child a negative
        // size.
        Child.Measure(new Size(Math.Max(0, constraint.Width - w), Math.Max(0, constraint.Height - h)));
        return new Size(Child.DesiredSize.Width + w, Child.DesiredSize.Height + h);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        Thickness p = Padding;
        // The child gets the padded rectangle of the final size, not its desired size: a 200×100
        // arrange with Padding 10 gives it (10, 10, 180, 80).
        Child?.Arrange(new Rect(p.Left, p.Top,
            Math.Max(0, arrangeSize.Width - p.Left - p.Right), Math.Max(0, arrangeSize.Height - p.Top - p.Bottom)));
        return arrangeSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Half-pixel inset keeps the one-pixel border crisp.
        double w = ActualWidth - 0.5, h = ActualHeight - 0.5, x = 0.5, y = 0.5;
        // A control 1 pixel or less in either direction draws nothing.
        if (w <= x || h <= y) return;
        // Cut and radius are each held to half the shorter inner side, so together they never
        // exceed an edge and the straight runs never reverse. At 20×10 the inner sides are 19 and
        // 9, giving cut 4.5 and radius 4; negative values become 0.
        double cut = Math.Max(0, Math.Min(Cut, Math.Min(w - x, h - y) / 2));
        double r = Math.Max(0, Math.Min(Radius, Math.Min(w - x, h - y) / 2));

        StreamGeometry shape = new StreamGeometry();
        using (StreamGeometryContext g = shape.Open())
        {
            // The figure runs clockwise from the end of the top-left arc. Each ArcTo with radius r
            // joins two points r apart on both axes, which makes it a quarter circle.
            g.BeginFigure(new Point(x + r, y), true, true);
            g.LineTo(new Point(w - cut, y), true, false);
            g.LineTo(new Point(w, y + cut), true, false);
            g.LineTo(new Point(w, h - r), true, false);
            g.ArcTo(new Point(w - r, h), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            g.LineTo(new Point(x + cut, h), true, false);
            g.LineTo(new Point(x, h - cut), true, false);
            g.LineTo(new Point(x, y + r), true, false);
            g.ArcTo(new Point(x + r, y), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        shape.Freeze();

        // A null Background leaves the outline unfilled, and a null BorderBrush leaves it
        // unstroked.
        dc.DrawGeometry(Background, BorderBrush == null ? null : new Pen(BorderBrush, 1), shape);
        // The strip sits on the left edge inside the half-pixel inset and runs from below the
        // top-left arc to where the bottom-left cut begins: at 200×100 with the defaults it covers
        // y 4.5 to 87.5.
        if (Accent != null)
            dc.DrawRectangle(Accent, null, new Rect(x, y + r, 3, Math.Max(0, h - y - r - cut)));
    }
}
