/// <summary>
/// Pairs a scope with a presentable target and carries a settable model. Kind, Index and Owner
/// always return the fixed values ToggleState4.On, 0 and Severity2.Info.
/// </summary>
public class ExpressionContext: IIndexedNode, IModelHolder, IHasFrame 
{
    readonly IScope source;
    readonly IPresentable target;
    ModelData model;
    public ExpressionContext(IScope source, IPresentable target)
    {
    this.source = source;
    this.target = target;
    }
    public IScope Source
    {
    get { return source; }
    }
    public IPresentable Target
    {
    get { return target; }
    }
    public ToggleState4 Kind
    {
    get { return ToggleState4.On; }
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
