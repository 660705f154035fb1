namespace Caldaren.Core;

// Project files store these by name (ProjectFile uses JsonStringEnumConverter), and several are
// combo-box indexes in the App: the member order is the order the user sees.

/// <summary>Taidetyyli; järjestys on valikon ja yhdistelmäruudun järjestys.</summary>
public enum ArtStyle { None, Pixel, Pencil, ColoredPencil, Charcoal, Cartoon, Oil, Watercolor, Halftone }

/// <summary>Kappaleen luettelomerkki.</summary>
public enum ListKind { None, Bullet, Dash, Check, Arrow, Number, Letter }

public enum TextAlign { Left, Center, Right, Justify }

/// <summary>Tekstin täyttö: väri, liukuväri, oma kuva, glitter, timantit, hologrammi.</summary>
public enum FillKind { Solid, Gradient, Image, Glitter, Diamonds, Hologram }

/// <summary>Tekstin tausta: ei mitään, lasi tai heijastus.</summary>
public enum BackdropMode { None, Glass, Reflection }

/// <summary>Fill peittää kehyksen, Fit mahtuu sen sisään, Stretch venyttää.</summary>
public enum FitMode { Fill, Fit, Stretch }

public enum ExportFormat { Jpeg, Png, Tiff, Bmp }

public enum ImageOrder { Name, Taken, Modified, PortraitFirst, LandscapeFirst }

/// <summary>Kuvasäätöjen osat, jotka voi kopioida erikseen.</summary>
[Flags]
public enum LookParts { Colors = 1, Decoration = 2, Crop = 4, All = Colors | Decoration | Crop }

/// <summary>Tulostustarkkuuden taso: hyvä, kohtalainen, heikko.</summary>
public enum ResolutionLevel { Good, Fair, Poor }

/// <summary>Vapaa asettelu, ruudukko, kiinteän kokoiset kuvat tai käyttäjän oma pohja.</summary>
public enum TemplateKind { Free, Grid, FixedSize, Custom }

public enum ShapeKind { Rectangle, Ellipse }

public enum LengthUnit { Millimetres, Centimeters, Inches }
