using Caldaren.Core;

namespace Caldaren.App;

/// <summary>
/// Taustan poiston valinnat: reunan säädöt, uusi taustaväri (null = läpinäkyvä) ja rajataanko kuva
/// kohteen mukaan.
/// </summary>
public sealed record BackgroundChoice(MattingOptions Options, uint? Background, bool CropToSubject);
