/// <summary>
/// Holds a payload with a kind and parent fixed at construction, plus a settable scope, model,
/// Width and Index3. Index and Owner always return 0 and Severity2.Info, whatever these fields
/// hold.
/// </summary>
public class ValueContext: IIndexedNode, IModelHolder, IHasFrame 
{
    public object Payload;
    readonly ToggleState4 kind;
    readonly IPresentable parent;
    public int Width;
    public int Index3;
    IScope scope;
    ModelData model;
    public ToggleState4 Kind
    {
    get { return kind; }
    }
    public IPresentable Parent
    {
    get { return parent; }
    }
    public IScope Scope
    {
    get { return scope; }
    set { scope = value; }
    }
    public ValueContext(object payload, ToggleState4 kind, IPresentable parent)
    {
    Payload = payload;
    this.kind = kind;
    this.parent = parent;
    }
    public int Index
    {
    get { return 0; }
    }
    public Severity2 Owner
    {
    get { return Severity2.Info; }
    }
    public ModelData Model
    {
    get { return model; }
    set { model = value; }
    }
}
