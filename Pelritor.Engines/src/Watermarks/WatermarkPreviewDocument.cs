/*
 * Holds one PDF or raster image in memory, or a blank A4 template, so the watermark can be
 * previewed on it. Open applies size, page-count and dimension limits before keeping the bytes.
 * Render builds a before and after pair of PNGs. For PDFs it imports the chosen page into a new
 * one-page document, stamps a copy and rasterizes both with PDFtoImage. For images it stamps the
 * full-size Magick image and only then shrinks it to the preview edge.
 */
using System.IO;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;
using ImageMagick;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Pelritor.Engines.Watermarks;

public sealed class WatermarkPreviewDocument
{
    public const long MaxSourceBytes = 64L * 1024 * 1024;
    public const long MaxImagePixels = 16_000_000;
    private readonly byte[] _bytes;
    public string Name { get; }
    public bool IsPdf { get; }
    public bool IsTemplate { get; }
    public int PageCount { get; }
    private WatermarkPreviewDocument(byte[] bytes, string name, bool pdf, bool template, int pages) =>
        (_bytes,Name,IsPdf,IsTemplate,PageCount)=(bytes,name,pdf,template,pages);
    public static WatermarkPreviewDocument A4()
    {
        // 595.2756 by 841.8898 points is 210 by 297 mm at 72 points per inch, for example 210 /
        // 25.4 * 72 = 595.2756.
        using var document=new PdfDocument(); var page=document.AddPage(); page.Width=PdfSharp.Drawing.XUnit.FromPoint(595.2756); page.Height=PdfSharp.Drawing.XUnit.FromPoint(841.8898);
        using var stream=new MemoryStream(); document.Save(stream,false); return new(stream.ToArray(),"A4",true,true,1);
    }
    public static WatermarkPreviewDocument Open(string path,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string extension=Path.GetExtension(path).ToLowerInvariant();
        if(extension is not (".pdf" or ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff" or ".webp")) throw new InvalidDataException("Choose a PDF or a static raster image.");
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Empty files are rejected; PDFs may reach 64 MiB and every other type stops at 32 MiB.
        if(stream.Length<1 || stream.Length>MaxSourceBytes || (extension!=".pdf" && stream.Length>32L*1024*1024)) throw new InvalidDataException("Preview supports PDFs up to 64 MiB and images up to 32 MiB.");
        byte[] bytes=new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes); cancellationToken.ThrowIfCancellationRequested();
        if(extension==".pdf")
        {
            using var source=new MemoryStream(bytes,false); using var document=PdfReader.Open(source,PdfDocumentOpenMode.Import);
            if(document.PageCount<1 || document.PageCount>1000) throw new InvalidDataException("Preview supports PDFs with 1 to 1000 pages.");
            return new(bytes,Path.GetFileName(path),true,false,document.PageCount);
        }
        using var collection=new MagickImageCollection(); collection.Ping(bytes);
        // The limits use the format detected from content, not the extension. For example
        // 4000x4000 is exactly 16 megapixels and passes.
        if(collection.Count!=1 || collection[0].Format is not (MagickFormat.Png or MagickFormat.Jpeg or MagickFormat.Bmp or MagickFormat.Tiff or MagickFormat.WebP) || collection[0].Width>8192 || collection[0].Height>8192 || (long)collection[0].Width*collection[0].Height>MaxImagePixels) throw new InvalidDataException("Choose one static image, up to 8192 pixels per side and 16 megapixels.");
        return new(bytes,Path.GetFileName(path),false,false,1);
    }
    public WatermarkPreviewFrame Render(WatermarkOptions options,int pageIndex=0,int maxEdge=1400,CancellationToken cancellationToken=default)
    {
        if(pageIndex<0 || pageIndex>=PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex)); if(maxEdge<64 || maxEdge>1800) throw new ArgumentOutOfRangeException(nameof(maxEdge));
        // Validation runs on the clone. The logo is loaded only when the watermark is enabled and
        // is disposed once rendering returns.
        var settings=options.Clone(); settings.Validate(); cancellationToken.ThrowIfCancellationRequested(); using var logo=settings.Enabled ? WatermarkPostProcessor.LoadLogo(settings.LogoPath) : null;
        return IsPdf ? RenderPdf(settings,logo,pageIndex,maxEdge,cancellationToken) : RenderImage(settings,logo,maxEdge,cancellationToken);
    }
    private WatermarkPreviewFrame RenderPdf(WatermarkOptions options,SkiaSharp.SKBitmap? logo,int pageIndex,int edge,CancellationToken ct)
    {
        using var source=new MemoryStream(_bytes,false); using var document=PdfReader.Open(source,PdfDocumentOpenMode.Import);
        // Importing the page into a new document isolates it so only that page is stamped and
        // rasterized.
        using var single=new PdfDocument(); var page=single.AddPage(document.Pages[pageIndex]); double width=page.Width.Point,height=page.Height.Point;
        // 14,400 points is 200 inches; NaN or infinite sizes are caught by the finite check on
        // their sum.
        if(!double.IsFinite(width+height) || width<=0 || height<=0 || Math.Max(width,height)>14_400) throw new InvalidDataException("PDF page dimensions exceed the preview limit.");
        byte[] sourceBytes=PdfBytes(single); ct.ThrowIfCancellationRequested();
        // When the watermark is disabled, the after image is rendered from the same unstamped
        // bytes.
        byte[] resultBytes=sourceBytes;
        if(options.Enabled) { using var inputStream=new MemoryStream(sourceBytes,false); using var stamped=PdfReader.Open(inputStream,PdfDocumentOpenMode.Modify); WatermarkPostProcessor.StampPdfPage(stamped.Pages[0],options,logo); resultBytes=PdfBytes(stamped); }
        // The longer side is pinned to edge, passed as width for landscape pages and height
        // otherwise, with the other left null. For example an 842x595 page with edge 1400 renders
        // 1400 pixels wide.
        var size=PDFtoImage.Conversion.GetPageSizes(sourceBytes)[0]; bool landscape=size.Width>=size.Height; var render=new PDFtoImage.RenderOptions(72,landscape?edge:null,landscape?null:edge,true,true,true,PDFtoImage.PdfRotation.Rotate0,PDFtoImage.PdfAntiAliasing.All,SkiaSharp.SKColors.White);
        ct.ThrowIfCancellationRequested();
        using var before=PDFtoImage.Conversion.ToImage(sourceBytes,0,null,render); ct.ThrowIfCancellationRequested();
        using var after=PDFtoImage.Conversion.ToImage(resultBytes,0,null,render); ct.ThrowIfCancellationRequested();
        return new(Png(before),Png(after),after.Width,after.Height,width,height,PageCount,true,IsTemplate);
    }
    private WatermarkPreviewFrame RenderImage(WatermarkOptions options,SkiaSharp.SKBitmap? logo,int edge,CancellationToken ct)
    {
        using var original=new MagickImage(_bytes);
        uint sourceWidth=original.Width,sourceHeight=original.Height;
        byte[] beforeBytes;
        using(var before=original.Clone()) { Fit(before,edge); beforeBytes=PreviewPng(before); }
        ct.ThrowIfCancellationRequested();
        // Stamping happens at full source resolution before Fit, so placement is computed against
        // the real image size.
        if(options.Enabled) WatermarkPostProcessor.StampImageFrame(original,options,logo); ct.ThrowIfCancellationRequested(); Fit(original,edge);
        return new(beforeBytes,PreviewPng(original),(int)original.Width,(int)original.Height,sourceWidth,sourceHeight,1,false,false);
    }
    private static void Fit(IMagickImage<byte> image,int edge)
    {
        if (Math.Max(image.Width,image.Height)<=edge) return;
        // Keeps aspect ratio inside an edge-by-edge box; for example 4000x3000 with edge 1400
        // becomes 1400x1050. Images already within edge return early above, so Fit only shrinks.
        image.Resize(new MagickGeometry((uint)edge,(uint)edge){ IgnoreAspectRatio=false });
    }
    private static byte[] PdfBytes(PdfDocument document){ using var stream=new MemoryStream(); document.Save(stream,false); return stream.ToArray(); }
    private static byte[] PreviewPng(IMagickImage<byte> image)
    {
        // Leaving out date and time chunks lets the same input always encode to the same bytes.
        image.Settings.SetDefine(MagickFormat.Png,"exclude-chunks","date,time");
        return image.ToByteArray(MagickFormat.Png32);
    }
    private static byte[] Png(SkiaSharp.SKBitmap image){ using var data=image.Encode(SkiaSharp.SKEncodedImageFormat.Png,100); return data.ToArray(); }
}
