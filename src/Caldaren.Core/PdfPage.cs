/*
 * One JPEG page image with its pixel and millimetre dimensions.
 */
namespace Caldaren.Core;

public sealed record PdfPage(byte[] Jpeg,int PixelWidth,int PixelHeight,double WidthMm,double HeightMm);
