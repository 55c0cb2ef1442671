using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Misc string helpers.
/// </summary>
public static class TextRangeExtractor {
    /// <summary>
    /// Extracts a part of the text represented by the string array, as array of lines.
    /// </summary>
    /// <param name="arr">text</param>
    /// <param name="range">range to copy</param>
    /// <param name="vertBlock">whether to represent output using center-aligned vertical block</param>
    /// <returns>range as lines</returns>
    public static string[] GetSelectedText(string[] arr,SourceRange range,bool vertBlock) {
        // The end line is capped at the last line of the array, so a range past the text, such as
        // EntireDocument, is cut to it.
        int maxLine=arr.Length-1;
        int lastLine=Math.Min(range.ExclusiveEnd.Line,maxLine);

        List<string> lines=new List<string>();
        for (int i=range.InclusiveStart.Line; i<=lastLine; i++) 
        {
            // Always true after the cap on lastLine, so curLine is always an array element.
            string curLine=i<=maxLine ? arr[i] : string.Empty;                
            int from,end;
            if (i==range.InclusiveStart.Line) 
            {
                from=range.InclusiveStart.CharOffset;
                if (i==range.ExclusiveEnd.Line) 
                    end=range.ExclusiveEnd.CharOffset;                        
                else 
                    end=curLine.Length;   
            }
            else {
                from=0;
                // On the last line the exclusive end column is used, even when the end line was
                // capped; in that case it is clamped to the line length below.
                if (i==lastLine) 
                    end=range.ExclusiveEnd.CharOffset;                        
                else 
                    end=curLine.Length;                        
            }
            
            // Stops on a last line that is empty or has a zero end column. Empty lines before it
            // are returned as blanks.
            if (i==lastLine && (end==0 || string.IsNullOrEmpty(curLine)))
                break;

            // Columns past the line end, for example int.MaxValue, are clamped to the line length
            // before the check.
            if(from >curLine.Length ) from= curLine.Length ;
            if(end >curLine.Length ) end= curLine.Length ;

            // After clamping, this throws only for a negative start or an end before the start.
            if (from<0 || from>curLine.Length || end<from)
                throw new Exception("Invalid text range: "+range.ToString());

            string prefix="";
            if (vertBlock && from>0) 
            {
                // In vertical-block mode, indents by the start column so the columns line up.
                prefix=new string(' ',from);
            }
            lines.Add(prefix + curLine.Substring(from,end-from));
        }
        return lines.ToArray();
    }

}
