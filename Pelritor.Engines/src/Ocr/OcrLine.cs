using System.Collections.Generic;
using System.Linq;

namespace Pelritor.Engines.Ocr;

/// <summary>
/// A recognized line of text: its box and its words.
///
/// Where no box is known for a word, it is estimated: the line's width shared between its words by character
/// count — the measure a proportional font roughly spaces by, which is what makes this an estimate rather than
/// a measurement.
/// </summary>
internal sealed record OcrLine(double Left,double Bottom,double Width,double Height,IReadOnlyList<OcrWord>Words)
{
    public static OcrLine Estimate(string text,double left,double bottom,double width,double height)
    {
        var words=new List<OcrWord>();
        var ranges=WordRanges(text);
        var characters=ranges.Sum(r=>r.Length);
        if(characters==0)return new OcrLine(left,bottom,width,height,words);
        var gap=characters+ranges.Count-1;
        double scale=width/gap,start=left;
        for(int i=0;i<ranges.Count;i++)
        {
            var(offset,length)=ranges[i];
            words.Add(new OcrWord(text[offset..(offset+length)],start,scale*length));
            start+=scale*(length+1);
        }
        return new OcrLine(left,bottom,width,height,words);
    }

    public static List<(int Start,int Length)>WordRanges(string text)
    {
        var ranges=new List<(int,int)>();
        int start=-1;
        for(int i=0;i<=text.Length;i++)
        {
            bool stop=i==text.Length||char.IsWhiteSpace(text[i]);
            if(!stop&&start<0)start=i;
            else if(stop&&start>=0){ranges.Add((start,i-start));start=-1;}
        }
        return ranges;
    }
}
