/*
 * Keeps a logical source position and a visual TextPosition in step through the
 * ICoordinateConverter given to the constructor. Visual is computed lazily: SetLogical and
 * Invalidate only mark it stale, and the next Visual read converts the logical position, raises
 * VisualRequested and caches the result. Setting Visual converts back to source coordinates; if
 * that conversion gives an invalid position, the old logical position stays and IsMismatched is
 * set. Changed is raised with OutputKind.Binary for logical changes and OutputKind.Text for visual
 * ones.
 */
using System;
using System.Text;
using ZalmeZa.Editor.Coordinates;

internal class LogicalVisualBinding
{


    bool mismatched;
    TextPosition visual;
    ICoordinateConverter converter;
    readonly bool debugTest;

    public bool IsMismatched {
        get { return this.mismatched; }
        private set { this.mismatched = value; }
    }

    public void Invalidate() {
        visualValid = false;
    }

    public event Action<LogicalVisualBinding, TextPosition> VisualRequested;

    public TextPosition Visual {
        get {
            if (!visualValid)
            {
                // An invalid logical position yields a default TextPosition without calling the
                // converter.
                if (!logical.Valid)
                    this.visual = new TextPosition();
                else
                    this.visual = converter.ToPosition(logical);
                if (this.VisualRequested != null)
                    this.VisualRequested(this, visual);
                // visualValid is set only after the VisualRequested handler has run.
                visualValid = true;
            }
            return this.visual;
        }
        set {
            // An equal value returns early, so there is no conversion and no Changed event.
            if (visual.Equals(value))
                return;
            visual = value;
            if (value.IsValid) {
                SourceCoordinates s = converter.ToSource(value);
                // On a failed conversion logical keeps its previous value and only the mismatch
                // flag records the failure.
                if (s.Valid)
                {
                    this.logical = s;
                    IsMismatched = false;
                } else
                    IsMismatched = true;
            } else {
                // An invalid visual clears the logical position as well and counts as matched.
                logical = SourceCoordinates.Invalid;
                IsMismatched = false;
            }
            if (Changed != null)
                Changed(this,new ChangedEventArgs(OutputKind.Text,ContextFlags.None));
        }
    }
    public event EventHandler<ChangedEventArgs> Changed;



    /// <summary>
    /// Starts true, so Visual returns the default TextPosition until SetLogical or Invalidate marks
    /// it stale.
    /// </summary>
    bool visualValid = true;


    /// <summary>
    /// Locked only by the Logical getter and SetLogical; the Visual accessors read and write
    /// logical without it.
    /// </summary>
    object syncRoot=new object();
    SourceCoordinates logical = SourceCoordinates.Invalid;// logically where src is
    public LogicalVisualBinding(IOutlineCursor editor,string defaultcolorname,bool debugTest=false) {
        this.converter = editor;
        this.debugTest=debugTest;
    }

    /// <summary>
    /// Returns or sets logical coordinates
    /// </summary>
    public SourceCoordinates Logical {
        get { lock(syncRoot) return this.logical; }
        set {
            this.SetLogical(value, ContextFlags.Wrapped);
        }
    }

    /// <summary>
    /// Sets logical coordinates and notifies subscribers.
    /// </summary>
    /// <param name="newCoordinates">new coordinates</param>
    /// <param name="fm">Move flags to pass to the event handler</param>
    public void SetLogical(SourceCoordinates newCoordinates, ContextFlags fm) {
        // Cleared before the lock and even when the early return below fires, so the next Visual
        // read always reconverts.
        visualValid = false;
        lock (syncRoot) {
            // Setting the same position again is ignored unless fm carries Selection or Modified,
            // which force the event.
            if (newCoordinates == this.logical && (fm & (ContextFlags.Selection | ContextFlags.Modified)) == 0)
                return;
            this.logical = newCoordinates;
        }

        // The handler is copied to a local and invoked outside the lock.
        EventHandler<ChangedEventArgs> handler1 = this.Changed;
        if (handler1 == null)
            return;
        handler1(this, new ChangedEventArgs(OutputKind.Binary, fm));
    }

    public override string ToString()
    {
        StringBuilder bld = new StringBuilder();
        bld.Append(string.Format("logical: {0}, visual:", this.logical));
        if (IsMismatched)
            bld.Append("MISMATCHED");
        else if (!this.visualValid)
            bld.Append("PENDING");
        else
            bld.Append(this.visual.ToString());
        return bld.ToString();
    }
}
