namespace Pelritor.Core.Presets;

/// <summary>Knobs for the document family.</summary>
public sealed class DocumentOptions
{
    /// <summary>Write archival PDF/A where the target is PDF.</summary>
    public bool PdfA { get; set; }

    /// <summary>Leave the pictures out of the converted document.</summary>
    public bool LeaveOutPictures { get; set; }

    public DocumentOptions Clone() => (DocumentOptions)MemberwiseClone();
}
