// Stand-in for iText 7 (iText.Kernel.Geom.PageSize): a page size in points.
namespace iText.Kernel.Geom;

public class PageSize
{
    /// <summary>ISO A4 portrait, 595 × 842 pt.</summary>
    public static readonly PageSize A4 = new(595, 842);

    private PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    internal float Width { get; }

    internal float Height { get; }
}
