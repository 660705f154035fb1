using System;

namespace Caldaren.Core;

/// <summary>The passport / travel-document photo rules, so every image the app
/// prints or saves can be checked the same way. The numbers: head (chin to crown)
/// 32–36 mm, 4–6 mm of white above it and 7–9 mm below, centred, nearly straight —
/// all measured on a 36 × 47 mm frame.</summary>
public static class PassportPhoto
{
    public const double WidthMm = 36, HeightMm = 47, Aspect = WidthMm / HeightMm;

    public const double MinHeadMm = 32, MaxHeadMm = 36, TargetHeadMm = 34;
    public const double MinTopMm = 4, MaxTopMm = 6, TargetTopMm = 5;
    public const double MinBottomMm = 7, MaxBottomMm = 9;
    public const double MaxOffsetMm = 1.5;          // off-centre by this much fails
    public const double MaxTiltDegrees = 3;
    public const double SizeToleranceMm = 0.5;      // "is it 36 × 47?" takes this much slack

    /// <summary>Between the mouth and the chin, as a share of the mouth-to-eyes gap.</summary>
    public const double ChinBelowMouth = 0.75;

    /// <summary>Whether a print/export frame is a passport photo's, within
    /// half a mm.</summary>
    public static bool IsPassportSize(double widthMm, double heightMm) =>
        Math.Abs(widthMm - WidthMm) <= SizeToleranceMm &&
        Math.Abs(heightMm - HeightMm) <= SizeToleranceMm;

    /// <summary>The top and bottom of the head in image units, and its horizontal
    /// centre: 1.75 times the eyes-to-mouth distance above and below the eyes,
    /// centred between the eyes and the mouth.</summary>
    public static (double Top, double Bottom, double CenterX) Head(Face face)
    {
        var eyes = face.EyeCenter;
        var mouth = face.MouthCenter;
        double gap = Math.Sqrt(Math.Pow(mouth.X - eyes.X, 2) + Math.Pow(mouth.Y - eyes.Y, 2));
        // Only Y offsets place the head, so it is always 3.5 eye–mouth distances tall, in image
        // units.
        double rise = 1.75 * gap;
        return (eyes.Y - rise, eyes.Y + rise, (eyes.X + mouth.X) / 2);
    }

    /// <summary>The crop and measurements that put a face at a passport photo's
    /// spec: scaled so the head measures 34 mm, the white above and below split
    /// 5 : 13, centred on the face. Where the image is too small the largest frame
    /// that fits is used and the result doesn't pass — the measurements say so.</summary>
    public static PassportFit Fit(Face face, double imageWidth, double imageHeight)
    {
        var (top, bottom, centerX) = Head(face);
        double head = bottom - top;
        // Image units per printed mm.
        double scale = head / TargetHeadMm;
        // If the frame at that scale won't fit, the largest frame that does is used, and the head
        // then measures over 34 mm. The frame is then capped at the image, as WidthMm × scale may
        // round a hair above it; that keeps the clamps below from getting a negative upper bound.
        if (WidthMm * scale > imageWidth || HeightMm * scale > imageHeight)
            scale = Math.Min(imageWidth / WidthMm, imageHeight / HeightMm);

        double width = Math.Min(WidthMm * scale, imageWidth),
            height = Math.Min(HeightMm * scale, imageHeight);
        // When not shrunk, head/scale is 34, so the 13 mm of white splits into 5 mm above and 8 mm
        // below.
        double slack = (HeightMm - head / scale) * TargetTopMm / 13;      // keep the top/bottom ratio
        // Clamping keeps the crop inside the image. The face may then sit off-centre, and the
        // offset reports that.
        double left = Math.Clamp(centerX - width / 2, 0, imageWidth - width);
        double cropTop = Math.Clamp(top - slack * scale, 0, imageHeight - height);
        var crop = new ImageCrop(left / imageWidth, cropTop / imageHeight,
            (left + width) / imageWidth, (cropTop + height) / imageHeight);

        double topMm = (top - cropTop) / scale, headMm = head / scale;
        double offset = (centerX - (left + width / 2)) / scale;   // face → frame centre
        return new PassportFit(crop, headMm, topMm,
            HeightMm - topMm - headMm, offset, face.TiltDegrees);
    }
}

/// <summary>How a crop measures up against the passport photo spec, in mm on the
/// printed 36 × 47 mm frame. Positive <see cref="OffsetMm"/> means the face sits
/// right of centre.</summary>
public sealed record PassportFit(
    ImageCrop Crop, double HeadMm, double TopMm, double BottomMm,
    double OffsetMm, double TiltDegrees)
{
    public bool HeadOk => HeadMm is >= PassportPhoto.MinHeadMm and <= PassportPhoto.MaxHeadMm;
    public bool TopOk => TopMm is >= PassportPhoto.MinTopMm and <= PassportPhoto.MaxTopMm;
    public bool BottomOk => BottomMm is >= PassportPhoto.MinBottomMm and <= PassportPhoto.MaxBottomMm;
    public bool CenterOk => Math.Abs(OffsetMm) <= PassportPhoto.MaxOffsetMm;
    public bool StraightOk => Math.Abs(TiltDegrees) <= PassportPhoto.MaxTiltDegrees;
    public bool AllOk => HeadOk && TopOk && BottomOk && CenterOk && StraightOk;
}
