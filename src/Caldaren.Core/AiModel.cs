namespace Caldaren.Core;

/// <summary>
/// Ladattava tekoälymalli. Size on julkaistun tiedoston koko tavuina (näytetään käyttäjälle ennen latausta),
/// FileName nimi, jolla malli on mallipalvelimella ja asennettuna.
/// </summary>
public sealed record AiModel(string Id, string Name, string Purpose, long Size, string License, string Notice, string FileName);

/// <summary>Ohjelman käyttämät ladattavat mallit.</summary>
public static class AiModels
{
    /// <summary>Real-ESRGAN x4plus: four-times super-resolution, as OnnxUpscaler runs it.</summary>
    public static AiModel Upscaler { get; } = new(
        "realesrgan-x4", "Real-ESRGAN 4×", "Kuvan suurennus", 67_040_989, "BSD-3-Clause",
        "Real-ESRGAN, Copyright (c) 2021 Xintao Wang. Käytetään BSD 3-Clause -lisenssin ehdoin: " +
        "tekijänoikeusilmoitus, ehdot ja vastuuvapauslauseke säilytetään, eikä tekijän nimeä käytetä " +
        "ohjelman mainontaan ilman lupaa.",
        "realesrgan-x4plus.onnx");

    /// <summary>IS-Net (DIS) general use: matting with a 1024 × 1024 input, as OnnxMatting runs it.</summary>
    public static AiModel BackgroundRemover { get; } = new(
        "isnet-general", "IS-Net", "Taustan poisto", 178_648_008, "Apache-2.0",
        "IS-Net (Dichotomous Image Segmentation), Copyright (c) 2022 Xuebin Qin. Käytetään Apache License 2.0 " +
        "-lisenssin ehdoin (http://www.apache.org/licenses/LICENSE-2.0); malli jaetaan muuttamattomana.",
        "isnet-general-use.onnx");

    public static IReadOnlyList<AiModel> All { get; } = [Upscaler, BackgroundRemover];
}
