namespace Zip;

/// <summary>Alle kleuren van het venster.</summary>
public sealed record Palette(bool Dark, Color Window, Color Surface, Color Raised, Color Text, Color SubText,
    Color Border, Color Accent, Color Hover, Color Pressed, Color Selection, Color SelectionInactive, Color Error);
