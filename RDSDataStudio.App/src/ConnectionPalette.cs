/*
 * Turns a stored connection colour name into a Color, or a new SolidColorBrush, for the UI. Names
 * lists the choices a picker can offer, and any name not matched by the switch, including null,
 * "gray" or an unknown string, gets the gray fallback.
 */
using System;
using System.Collections.Generic;
using Windows.UI;
using Microsoft.UI.Xaml.Media;

namespace RDSDataStudio.App;

/// <summary>Maps the named connection colours to brushes.</summary>
public static class ConnectionPalette
{
    public static readonly IReadOnlyList<string> Names =
        new[] { "gray", "red", "orange", "yellow", "green", "teal", "blue", "pink", "purple" };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Red" falls through to the gray default.
    /// </summary>
    public static Color ColorFor(string? name) => name switch
    {
        "red"    => Color.FromArgb(0xFF, 0xFF, 0x3B, 0x30),
        "orange" => Color.FromArgb(0xFF, 0xFF, 0x95, 0x00),
        "yellow" => Color.FromArgb(0xFF, 0xFF, 0xCC, 0x00),
        "green"  => Color.FromArgb(0xFF, 0x34, 0xC7, 0x59),
        "teal"   => Color.FromArgb(0xFF, 0x30, 0xB0, 0xC7),
        "blue"   => Color.FromArgb(0xFF, 0x00, 0x7A, 0xFF),
        "pink"   => Color.FromArgb(0xFF, 0xFF, 0x2D, 0x55),
        "purple" => Color.FromArgb(0xFF, 0xAF, 0x52, 0xDE),
        _        => Color.FromArgb(0xFF, 0x8E, 0x8E, 0x93), // gray / no colour
    };

    /// <summary>
    /// Each call allocates a new brush.
    /// </summary>
    public static SolidColorBrush BrushFor(string? name) => new(ColorFor(name));
}
