/*
 * Turns movement requests (left, right, word, up/down, page, line and document start or end) into
 * a new caret TextPosition, then applies it to the session's caret and selection.
 * GoToRelativePosition asks the virtual GetCaretPosAfterMove for the target by walking lines and
 * nodes through the IOutlineCursor layout, then calls SetCaretPosition. SetCaretPosition keeps
 * SavedPosition as the fixed end of a shift-extended selection. GoalColumn carries the lookup
 * built by one vertical move into the next; any other move, or an OptionFlags view change, clears
 * it. StructuredDocumentWalker adds word moves and word selection, and saves and restores the
 * caret and selection on document state events.
 */
using System;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using static ZalmeZa.Editor.TextDocumentCommands;
public partial class CaretNavigator
{
	protected readonly IOutlineCursor Layout;
	private readonly ISessionBase _Document;
	public CaretNavigator(IOutlineCursor layout,ISessionBase document)
	{
		Layout=layout;_Document=document;
		// Once subscribed, every OptionFlags view change drops the cached GoalColumn lookup.
		_Document.ViewChanged += OnViewChanged;
	}
	/// <summary>
	/// Anchor of an extended selection. It is taken from the caret on the first extending move and
	/// stays until a non-extending move clears or replaces it.
	/// </summary>
	protected TextPosition SavedPosition;
	/// <summary>
	/// Display kind recorded with the anchor; an extended selection is only updated when this and
	/// the new kind match or either is null.
	/// </summary>
	private Nullable<DisplayKind> savedDisplayKind;
	/// <summary>
	/// Lookup reused by consecutive Up, Down and page moves; null makes the next vertical move
	/// build a fresh one from the current position.
	/// </summary>
	protected IOptionalLookup GoalColumn;
	private int pageSize=1;
	/// <summary>
	/// Line delta for PreviousPage and NextPage; with the default of 1 a page move steps a single
	/// line. No range check is applied.
	/// </summary>
	public int PageSize{get{return pageSize;}set{pageSize=value;}}//Page size for page up/down navigation
	/// <summary>
	/// Returns the line delta steps away, or null if there is none. For a line whose Owner has the
	/// Critical flag, the walk starts from line.Next and the result is also advanced to its Next.
	/// </summary>
	private IEditorLine FindTargetLine(IEditorLine line, int delta, bool skipFlagged, bool extended=false)
	{
		bool critical=(line.Owner & Severity2.Critical)!=0;
		if (critical && line.Next!=null) line=line.Next;
		// Takes the first line of the range; when skipFlagged is set, leading lines with the Error
		// flag are passed over first.
		IEditorLine result=Layout.EnumerateRange(line,delta,delta,extended).SkipWhileFlagged(skipFlagged).FirstOrDefault();
		if (critical) if (result?.Next!=null)result=result.Next;
		return result;
	}
	/// <summary>
	/// Moves return a new position and never change the caret. lookup is ref so a vertical move can
	/// create it and hand it back; a null Line returns the position unchanged.
	/// </summary>
	protected virtual TextPosition GetCaretPosAfterMove(RelativePositionType positionType,TextPosition position,ref IOptionalLookup lookup, bool extendsSelection)
	{
		if (position.Line==null) return position;
		// When the caret's own line carries the Error flag, Error-flagged nodes and lines become
		// valid targets instead of being skipped.
		bool isError=(position.Line.Owner & Severity2.Error)!=0;
		// On group lines moves go from element to element, so offsets collapse to 0 instead of
		// stepping by character.
		bool isGroup=(position.Line is CaretNavigator.IGroupNode);
		switch(positionType)
		{
		 case RelativePositionType.Left:
			// With a selection and no shift, Left only collapses the selection to its normalized
			// start.
			if (_Document.SelectionRange.IsValid && !extendsSelection) return _Document.SelectionRange.Normalize(Layout).Start;
			if (isGroup && position.Offset>0)
				return new TextPosition(position.Line,position.Anchor,0);
			if (position.Offset>1)
				return new TextPosition(position.Line,position.Anchor,position.Offset-1);
			// At offset 1, a preceding framed node of Kind Off sends the caret on to the node
			// search below with offset 0; otherwise it stops at offset 0 here.
			if (position.Offset==1)
			{
				var previous=(Layout.EnumerateNodes(position.Line,position.Anchor,-1,-1)).OfType<IIndexedNode>().FirstOrDefault();
				if (previous is IHasFrame frame && frame.Kind == ToggleState4.Off)
					position=new TextPosition(position.Line,position.Anchor,0);
				else return new TextPosition(position.Line,position.Anchor,position.Offset-1);
			}
			// Remembers the last node visited, so a Left at the first line still lands on it at
			// offset 0.
			IIndexedNode lastNode=null;
			if (position.Anchor!=null)
			{
				if (isGroup)
				{
					var styled=(Layout.EnumerateNodes(position.Line,position.Anchor,-1,-1)).OfType<IStyledElement>().FirstOrDefault();
					if (styled!=null) return new TextPosition(position.Line,styled,0);
				}
				else
				{
					bool skipped=false;
					foreach (IIndexedNode node in (Layout.EnumerateNodes(position.Line,position.Anchor,-1,-1)).OfType<IIndexedNode>())
					{
						// The first earlier node with Index above 0 wins. The directly preceding
						// node gets Index-1 and later ones Index; for example Index 4 gives offset
						// 3 directly before, or 4 if a node was passed over.
						lastNode=node;if (node.Index>0) if (isError || (node.Owner & Severity2.Error) == 0) return new TextPosition(position.Line,node,node.Index-(skipped?0:1));
						skipped=true;
					}
				}
			}
			// Nothing left on this line: go to the end of the previous line, skipping Error lines
			// unless the caret's line has the Error flag.
			var previousLine=FindTargetLine(position.Line,-1,!isError);
			if (previousLine==null) return new TextPosition(position.Line,lastNode,0);
			var previousEnd=Layout.EnumerateNodes(previousLine,null,0,-1).OfType<IIndexedNode>().FirstOrDefault();
			if (previousEnd==null) return new TextPosition(previousLine,null,0);
			// Group lines land at the start of the last node, others at its end offset.
			return new TextPosition(previousLine,previousEnd,isGroup?0:previousEnd.Index);

		 case RelativePositionType.Right:
			// With a selection and no shift, Right only collapses the selection to its normalized
			// end.
			if (_Document.SelectionRange.IsValid && !extendsSelection) return _Document.SelectionRange.Normalize(Layout).End;
			if (position.Anchor!=null && position.Offset<position.Anchor.Index && !isGroup)
				return new TextPosition(position.Line,position.Anchor,position.Offset+1);
			if (isGroup)
			{
				var nextStyled=(Layout.EnumerateNodes(position.Line,position.Anchor,1,1)).OfType<IStyledElement>().FirstOrDefault();
				if (nextStyled!=null) return new TextPosition(position.Line,nextStyled,0);
			}
			else
			{
				bool afterFrame=false;
				// Starts after the anchor (start 1) or at the first node of the line when there is
				// no anchor (start 0).
				foreach (IIndexedNode next in (Layout.EnumerateNodes(position.Line,position.Anchor,position.Anchor!=null?1:0,1)).OfType<IIndexedNode>())
				{
					// The chosen node gets offset 1 unless the node just passed was a framed node
					// of Kind On or any node without a frame, in which case it gets 0.
					if (next.Index>0) if (isError || (next.Owner & Severity2.Error) == 0) return new TextPosition(position.Line,next,afterFrame?0:1);
					if (next is IHasFrame frameNode)
						afterFrame=frameNode.Kind==ToggleState4.On;
					else
						afterFrame=true;
				}
			}
			var nextLine=FindTargetLine(position.Line,1,!isError);
			if (nextLine==null)
			{
				// On the last line, a group line jumps to the end of its anchor; otherwise the
				// position stays as it is.
				if (isGroup)if (position.Anchor!=null && position.Offset<position.Anchor.Index)return new TextPosition(position.Line,position.Anchor,position.Anchor.Index);
				return position;
			}
			return new TextPosition(nextLine,null,0);
		 case RelativePositionType.Up:case RelativePositionType.Down:case RelativePositionType.PreviousPage:case RelativePositionType.NextPage:
			int delta;
			switch(positionType)
			{
			 case RelativePositionType.Up:
				delta=-1;break;
			 case RelativePositionType.Down:
				delta=1;break;
			 case RelativePositionType.PreviousPage:
				delta=-PageSize;break;
			 case RelativePositionType.NextPage:
				delta=PageSize;break;
			 // Never reached, since only the four vertical types enter this switch.
			 default:delta=0;break;
			}
			int lineDelta=delta;
			// Vertical moves pass extended=true to the range walk, unlike Left and Right.
			var targetLine=FindTargetLine(position.Line,lineDelta,!isError,true);
			// An unchanged line returns before any lookup is built, so GoalColumn keeps its old
			// value.
			if (targetLine == null || targetLine == position.Line) return position;
			if (lookup==null)
				lookup=Layout.Locate(position);
			// A lookup that cannot place the column falls back to the line-end node used by
			// EndOfLine, with offset int.MaxValue.
			var found=lookup?.TryFind(targetLine);
			if (found==null) return new TextPosition(targetLine, Layout.EnumerateNodes(targetLine,null,0,-1).OfType<IIndexedNode>().FirstOrDefault(),int.MaxValue);
			return found.Value;
		 case RelativePositionType.StartOfLine:
			// Finds the first indexed node that is not an IRangedSetting. If the caret is already
			// at its start, the loop breaks and the caret goes to the bare line start, so a
			// repeated press switches between the two.
			foreach (IIndexedNode first in (Layout.EnumerateNodes(position.Line,null,0,1)).OfType<IIndexedNode>())
			{
				if (!(first is IRangedSetting))
				{
					var start=new TextPosition(position.Line,first,0);
					if (Layout.CompareTo(start,position)==0) break;
					return start;
				}
			}
			return new TextPosition(position.Line,null,0);
		 case RelativePositionType.EndOfLine:
			var lineEnd=(Layout.EnumerateNodes(position.Line,null,0,-1)).OfType<IIndexedNode>().FirstOrDefault();
			if (lineEnd!=null) return new TextPosition(position.Line,lineEnd,lineEnd.Index);
			return new TextPosition(position.Line,null,0);
		 case RelativePositionType.StartOfDocument:
			var firstLine=Layout.EnumerateRange(null,0,1,true).FirstOrDefault();
			if (firstLine!=null) return new TextPosition(firstLine,null,0);
			// An empty layout breaks out and returns the position unchanged.
			break;
		 case RelativePositionType.EndOfDocument:
			var lastLine=Layout.EnumerateRange(null,0,-1,true).FirstOrDefault();
			if (lastLine==null) return position;
			var documentEnd=Layout.EnumerateNodes(lastLine,null,0,-1).OfType<IIndexedNode>().FirstOrDefault();
			if (documentEnd!=null) return new TextPosition(lastLine,documentEnd,documentEnd.Index);
			return new TextPosition(lastLine,null,0);
		}
		return position;
	}
	/// <summary>
	/// Positions that are not valid are ignored. keepCaret leaves the caret where it is; on a
	/// non-extending call it also makes the position the anchor for a later extension.
	/// </summary>
	protected void SetCaretPosition(TextPosition position, Nullable<DisplayKind> displayKind, bool extendSelection, bool keepCaret)
	{
		if (!position.IsValid) return;
		if (extendSelection && !SavedPosition.IsValid)
		{
			SavedPosition=_Document.Caret;
			savedDisplayKind=displayKind;
		}
		if (!keepCaret)
			_Document.Caret=position;
		if (extendSelection)
		{
			// A kind mismatch or a position equal to the anchor leaves the existing selection
			// untouched.
			if ((savedDisplayKind==null || displayKind==null || savedDisplayKind==displayKind) && !position.SameAs(SavedPosition))
				_Document.SelectionRange=new TextRange(SavedPosition,position);
		}
		else
		{
			_Document.SelectionRange=default(TextRange);
			if (keepCaret) SavedPosition=position; else SavedPosition=default(TextPosition);
		}
	}
	public void GoToRelativePosition(ICommandExecutor executor,RelativePositionType positionType,bool extendsSelection)
	{
		// Copied to a local so GetCaretPosAfterMove can replace it through ref; only vertical
		// moves keep the result, and it is stored after the caret has been set.
		var goal=GoalColumn;
		var target=GetCaretPosAfterMove(positionType,_Document.Caret,ref goal,extendsSelection);
		if (positionType!=RelativePositionType.Up && positionType!=RelativePositionType.Down && positionType!=RelativePositionType.PreviousPage && positionType!=RelativePositionType.NextPage)
			goal=null;
		SetCaretPosition(target,null,extendsSelection,false);
		GoalColumn=goal;
	}
	public virtual void GoToVisualPosition(ICommandExecutor executor,TextPosition position,DisplayKind kind, bool extendsSelection, bool supressesMRU)
	{
		// supressesMRU is passed as keepCaret, so such a call moves the anchor or selection but
		// not the caret.
		SetCaretPosition(position,kind,extendsSelection,supressesMRU);
	}
	private void OnViewChanged(object sender,OptionsEventArgs e)
	{
		if (e is OptionsEventArgs.OptionFlags)
			GoalColumn=null;
	}
}
namespace ZalmeZa.Editor
{
 /// <summary>
 /// Reaches source text through ISession4 to step by word, and falls back to the base class for
 /// every other move type.
 /// </summary>
 public class StructuredDocumentWalker : CaretNavigator, TextDocumentCommands.ISelectionCommands, Dravidor.ObjectSystem.ISystematicCommandTarget
 {
	/// <summary>
	/// A separate field from the base class's private session, holding the same object typed as
	/// ISession4.
	/// </summary>
	private ISession4 _Document;
	#region Initialization
	public StructuredDocumentWalker(ISession4 doc,IOutlineCursor layout)
		: base(layout,doc)
	{
		_Document=doc;
		_Document.Document.StateChanged += InnerDocument_ProcessAdvancedEditEvent;
		_Document.Editor2.SelectionChanged += LogicalSelection_CaretMoved;
	}
	void LogicalSelection_CaretMoved(object sender,ChangedEventArgs e)
	{
		// A Binary selection change drops the anchor, so the next extension starts from the caret
		// as it is then.
		if (e.Kind==OutputKind.Binary)
			SavedPosition=default(TextPosition);
	}
	#endregion
	#region Event handlers
	/// <summary>
	/// On save, the caret and selection are stored in the edit group's State; on restore, both are
	/// put back only when the context is an IStateHolder with a non-null RestoredState.
	/// </summary>
	private void InnerDocument_ProcessAdvancedEditEvent(object sender, DocumentEventArgs e)
	{
		if (e is SaveStateEventArgs save)
			save.Context.State=new global::SavedPosition() { Caret = _Document.Editor2.Caret, Range = _Document.Editor2.Selection };
		else if (e is RestoreStateEventArgs restore)
		{
			if (restore.Context.Context is IStateHolder holder)
			{
				global::SavedPosition state=holder.RestoredState;
				if (state!=null)
				{
					_Document.Editor2.Caret=state.Caret;
					_Document.Editor2.Selection=state.Range;
				}
			}
		}
	}
	#endregion Event handlers
	#region KeyNavigation functions
	protected override TextPosition GetCaretPosAfterMove(RelativePositionType positionType, TextPosition position, ref IOptionalLookup lookup, bool extendsSelection)
	{
		switch(positionType)
		{
		 case RelativePositionType.PreviousWord: case RelativePositionType.NextWord:
			// A null coordinate makes the word range start from the caret.
			var wordRange=EditorTextExtensions.GetWordRange(_Document,positionType==RelativePositionType.PreviousWord?CustomKind.Backward:CustomKind.Forward,true,null);
			if (wordRange.IsValid)
			{
				// PreviousWord goes to the start of the word, NextWord to its exclusive end.
				var coords = (positionType==RelativePositionType.PreviousWord?wordRange.InclusiveStart:wordRange.ExclusiveEnd);
				if (!extendsSelection)
				{
					string file = _Document.Document.GetFrame(coords.Line).Text;
					if (file != null)
					{
						// Example for NextWord: in "foo  bar" with the caret at offset 3, coords 3
						// becomes 4, then the space at 4 is skipped to land on 'b' at 5.
						if (positionType==RelativePositionType.NextWord)
						{
							if (coords==_Document.Editor2.Caret && coords.CharOffset<file.Length) coords.CharOffset++;//Skip a char to ensure that we will get the next word if we are at the end of the current one
							while(coords.CharOffset<file.Length&&char.IsWhiteSpace(file[coords.CharOffset])) coords.CharOffset++;
						}
						else if (wordRange.InclusiveStart.CharOffset==wordRange.ExclusiveEnd.CharOffset && coords.CharOffset>0) 
							coords.CharOffset--;//If the word is empty, we should step outside of the space
					}					
				}
				// If the word step would not move the caret, a single Left or Right step is used
				// instead.
				if (coords==_Document.Editor2.Caret) return base.GetCaretPosAfterMove(positionType==RelativePositionType.PreviousWord?RelativePositionType.Left:RelativePositionType.Right,position,ref lookup,extendsSelection);
				return _Document.Presenter.ToPosition(coords);
			}
			// The base class has no case for word types, so an invalid word range leaves the
			// position unchanged.
			break;
		}
		return base.GetCaretPosAfterMove(positionType, position, ref lookup,extendsSelection);
	}
	#endregion
	#region Functions to set the selection
	/// <summary>
	/// Selects the word at the caret and puts the caret at its end; an invalid range changes
	/// nothing.
	/// </summary>
	public void SelectCurrentWord(ICommandExecutor executor)
	{
		var wordRange=EditorTextExtensions.GetWordRange(_Document,CustomKind.Word,false,null);
		if (wordRange.IsValid)
		{
			_Document.Editor2.Caret=wordRange.ExclusiveEnd;
			_Document.Editor2.Selection=wordRange;
			return;
		}
	}
	/// <summary>
	/// With preferSelection, the word at pos is selected and the caret is not moved; otherwise pos
	/// is ignored and the word at the caret is used.
	/// </summary>
	public void SelectCurrentWordEx(ICommandExecutor executor,TextPosition pos, bool preferSelection)
	{
		if (preferSelection)
		{
			var coords = _Document.Presenter.ToSource(pos);
			var wordRange=EditorTextExtensions.GetWordRange(_Document,CustomKind.Word,false,coords);
			if (wordRange.IsValid)
			{
				_Document.Editor2.Selection=wordRange;
				return;
			}
		}
		else SelectCurrentWord(executor);
	}
	#endregion
 }
}
