// Stand-in for iText 7 (iText.Kernel.Pdf.StampingProperties): how a changed document is written.
namespace iText.Kernel.Pdf;

public class StampingProperties
{
    /// <summary>Whether changes are appended as an incremental update, leaving the original bytes as they are.</summary>
    internal bool AppendMode { get; private set; }

    public StampingProperties UseAppendMode()
    {
        AppendMode = true;
        return this;
    }
}
