using System.Collections.Generic ;

namespace Pelritor.Engines .Hwp .Hwpx ;

/// <summary>
/// Content model representing the full HWP/HWPX document converted to HTML blocks.
/// </summary>
internal sealed record HtmlContent (

    List <HBlock > Blocks,
    string Title,
    string Language
) ;
