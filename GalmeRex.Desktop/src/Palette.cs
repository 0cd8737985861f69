/*
 * Holds the app's shared brushes and a text-label helper. Verdict colours are picked by matching a
 * Verdict value, and the graph variants reuse the same brush instances. Every brush is built once,
 * when the class is first used.
 */
using Avalonia;
using Avalonia.Media;
using GalmeRex.Engine;
using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace GalmeRex.Desktop;

public static class Palette
{
    /// <summary>
    /// Color.Parse throws on a malformed colour string. Each call allocates a new SolidColorBrush.
    /// </summary>
    public static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
    public static readonly IBrush Background = Brush("#151617");
    public static readonly IBrush Panel = Brush("#1E2021");
    public static readonly IBrush Raised = Brush("#292B2D");
    public static readonly IBrush Muted = Brush("#A2A5A7");
    public static readonly IBrush Text = Brush("#E6E7E7");
    public static readonly IBrush Accent = Brush("#D3D5D4");
    public static readonly IBrush Keep = Brush("#A8BFB0");
    public static readonly IBrush Review = Brush("#D5BF91");
    public static readonly IBrush Reject = Brush("#DBA2A6");
    public static readonly IBrush Line = Brush("#3B3E40");
    public static readonly IBrush Update = Brush("#007BA7");
    public static readonly IBrush Progress = Brush("#7CABC3");
    /// <summary>
    /// The graph brushes alias Keep, Review and Reject. Static initializers run in text order, so
    /// these lines must stay below those fields, or they would copy null.
    /// </summary>
    public static readonly IBrush GraphKeep = Keep;
    public static readonly IBrush GraphReview = Review;
    public static readonly IBrush GraphReject = Reject;
    /// <summary>
    /// Any verdict other than Keep or Reject maps to Review.
    /// </summary>
    public static IBrush Verdict(Verdict v) => v == GalmeRex.Engine.Verdict.Keep ? Keep : v == GalmeRex.Engine.Verdict.Reject ? Reject : Review;
    public static IBrush GraphVerdict(Verdict v) => v == GalmeRex.Engine.Verdict.Keep ? GraphKeep : v == GalmeRex.Engine.Verdict.Reject ? GraphReject : GraphReview;
    /// <summary>
    /// A null colour falls back to the Text brush.
    /// </summary>
    public static TextBlock Label(string text, double fontSize = 13, IBrush? color = null) => new() { Text = text, FontSize = fontSize, Foreground = color ?? Text };
}
