namespace Pelritor.Engines.Upscale;

public sealed record UpscaleModel (
    string Id, string Name, int Scale, string License, string Author, string Description,
    long ParamSize, string ParamSha256, long BinSize, string BinSha256)
{
    /// <summary>Total bytes the model needs (param + bin).</summary>
    public long TotalSize => ParamSize + BinSize;

    /// <summary>File name under the models root (e.g. <c>realesrgan-x4plus.param</c>).</summary>
    public string ParamFileName => Id + ".param";

    /// <summary>File name under the models root (e.g. <c>realesrgan-x4plus.bin</c>).</summary>
    public string BinFileName => Id + ".bin";
}
