namespace SolneTor.Core.Pdf;

/// <summary>
/// Where a watermark sits on the page: one of nine named points, the margin applied at the page
/// edges. Diagonal (the trial stamp) is placed at the page centre like MiddleCenter.
/// </summary>
public enum WatermarkAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
    Diagonal
}
