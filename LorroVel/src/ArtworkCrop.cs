/*
 * Keeps an image crop as a centre point in fractions of the image size plus a zoom factor, and
 * converts it to and from a pixel rectangle of a fixed aspect ratio. Every operation first calls
 * Rectangle, which normalizes the crop, adjusts the rectangle in pixels, and then converts the
 * centre back to fractions.
 */
using System.Collections.Concurrent;
using LorroVel.ModuleContracts;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace LorroVel;

public sealed record ArtworkCrop(
    double X = 0.5,
    double Y = 0.5,
    double Zoom = 1)
{
    public ArtworkCrop Normalize()
    {
        // NaN or infinite values fall back to the defaults, so a bad value cannot spread into
        // later pixel maths.
        return new ArtworkCrop(
            double.IsFinite(X) ? Math.Clamp(X, 0, 1) : 0.5,
            double.IsFinite(Y) ? Math.Clamp(Y, 0, 1) : 0.5,
            double.IsFinite(Zoom) ? Math.Clamp(Zoom, 1, 8) : 1);
    }

    public (double X, double Y, double Width, double Height) Rectangle(
        double width,
        double height,
        double ratio)
    {
        var crop = Normalize();
        // The zoom-1 crop is the largest rectangle of the ratio that fits. For example, a 1000x500
        // image at ratio 1 and zoom 2 gives min(1000, 500) / 2 = 250 for both sides, and the
        // clamps keep the crop inside the image.
        var cropWidth = Math.Min(width, height * ratio) / crop.Zoom;
        var cropHeight = cropWidth / ratio;
        return (Math.Clamp(crop.X * width - cropWidth / 2, 0, width - cropWidth),
            Math.Clamp(crop.Y * height - cropHeight / 2, 0, height - cropHeight),
            cropWidth,
            cropHeight);
    }

    public ArtworkCrop Move(double dx, double dy, double width, double height, double ratio)
    {
        var rect = Rectangle(width, height, ratio);
        return MovePixels(dx * rect.Width, dy * rect.Height, width, height, ratio);
    }

    public ArtworkCrop MovePixels(double dx, double dy, double width, double height, double ratio)
    {
        var rect = Rectangle(width, height, ratio);
        // Subtracting the delta moves the crop against the drag direction. The clamp keeps the
        // whole rectangle inside the image.
        var centerX = Math.Clamp(rect.X + rect.Width / 2 - dx, rect.Width / 2, width - rect.Width / 2);
        var centerY = Math.Clamp(rect.Y + rect.Height / 2 - dy, rect.Height / 2, height - rect.Height / 2);
        return this with { X = centerX / width, Y = centerY / height };
    }

    public ArtworkCrop ZoomPixels(double pixels, double width, double height, double ratio)
    {
        var rect = Rectangle(width, height, ratio);
        var maximum = Math.Min(width, height * ratio);
        // Holding the width between maximum/8 and maximum keeps the resulting zoom of
        // maximum/cropWidth within 1 to 8, the same range Normalize allows.
        var cropWidth = Math.Clamp(rect.Width - pixels, maximum / 8, maximum);
        return new ArtworkCrop(
            (rect.X + rect.Width / 2) / width,
            (rect.Y + rect.Height / 2) / height,
            maximum / cropWidth);
    }
}
