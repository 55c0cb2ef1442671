/*
 * A line of text that records whether its terminator was CRLF or LF. Split breaks a string at each
 * '\n' and the constructor strips a trailing '\r' into EndsWithCr. Join rebuilds the text with
 * each line's terminator and leaves the terminator off the last line. For example, "a\r\nb" splits
 * into two CRLF lines and joins back to "a\r\nb".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ZalmeZa.Editor.TextDocumentCommands;
using ZalmeZa.Editor.Coordinates;
public struct TextLine2
{
 public readonly string Text;
 public static IEnumerable<TextLine2> Split(string text)
 {
  int ofs=0;
  if (text==null)
  {
   // Null text gives one empty line; an empty string also gives one empty LF line through the
   // normal path.
   yield return new TextLine2("");
   yield break;
  }
  int newline=-1;
  while(true)
  {
   newline=text.IndexOf('\n',ofs);
   if (newline==-1)
   {
    // The final piece has no '\n', so it takes CRLF when the previous line ended with "\r\n". For
    // example, in "a\r\nb", ofs is 3, text[1] is '\r', and "b\r" is made.
    if (ofs>=2 && text[ofs-2]=='\r')
		yield return new TextLine2(text.Substring(ofs)+"\r");
	else
    	yield return new TextLine2(text.Substring(ofs));
    yield break;
   }
   else yield return new TextLine2(text.Substring(ofs,newline-ofs));
   ofs=newline+1;
  }
 }
 public bool EndsWithCr;
 public string FullText
 {
  get
  {
   string result=Text;
   // A default struct has null Text, so FullText is null too.
   if (result!=null) result+=LineTerminator;
   return result;
  }
 }
 public string LineTerminator{get{return EndsWithCr?"\r\n":"\n";}}
 private TextLine2(string p)
 {
  EndsWithCr=p!=null?p.EndsWith("\r"):false;
  // TrimEnd removes every trailing '\r', so "a\r\r" becomes "a".
  if (EndsWithCr) Text=p.TrimEnd(new char[]{'\r'});
  else Text=p;
 }
 private TextLine2(string a,bool end){Text=a;EndsWithCr=end;}
 public int Length{get{return Text!=null?Text.Length:0;}}
 public bool HasText{get{return Text!=null;}}
 public static TextLine2 Create(string text,bool endsWithCr) {return new TextLine2(text,endsWithCr);}
 public TextLine2 WithText(string text){return new TextLine2(text,EndsWithCr);}
 public TextLine2 WithCrLf(bool endsWithCr){return new TextLine2(Text,endsWithCr);}
 public override string ToString()
 {
  return Text.Replace("\t","<TAB>")+(EndsWithCr?"<CRLF>":"<LF>");
 }
 public static string Join(IList<TextLine2> lines)
 {
	int cnt=lines.Count;
	System.Text.StringBuilder sb=new System.Text.StringBuilder();
	for (int i=0;i<cnt;i++)
	{
		// The last line is written without a terminator.
		if (i==cnt-1)
			sb.Append(lines[i].Text);
		else
			sb.Append(lines[i].FullText);
	}
	return sb.ToString();
 }
}
/// <summary>
/// Base for document events; Context is the edit group the event belongs to.
/// </summary>
public abstract class DocumentEventArgs : EventArgs
{
	public readonly EditGroupBase Context;
	protected DocumentEventArgs(EditGroupBase context)
	{
		Context=context;
	}
}
public abstract class PositionedEventArgs : DocumentEventArgs
{
	public readonly IEditRequestor Target;
	public readonly TranslatedEdit Document;
	public PositionedEventArgs(IEditRequestor target,TranslatedEdit document,EditGroupBase context):base(context)
	{
		Target=target;
		Document=document;
	}
}
public sealed class EditEventArgs : PositionedEventArgs
{
	public EditEventArgs(IEditRequestor target,TranslatedEdit document,EditGroupBase context):base(target,document,context){}
}
public sealed class ExtendedEditEventArgs : PositionedEventArgs
{
	private bool isNew;
	/// <summary>
	/// Unlike the other fields, IsNew can be changed after construction.
	/// </summary>
	public bool IsNew {get{return isNew;}set{isNew=value;}}
	public ExtendedEditEventArgs(IEditRequestor target,TranslatedEdit document,EditGroupBase context):base(target,document,context){}
}
/// <summary>
/// StructuredDocumentWalker stores its caret and selection into Context.State when it receives this
/// event.
/// </summary>
public class SaveStateEventArgs : DocumentEventArgs
{
	public SaveStateEventArgs(EditGroupBase context):base(context){}
}
public class RestoreStateEventArgs : DocumentEventArgs
{
	public RestoreStateEventArgs(EditGroupBase context):base(context){}
}
