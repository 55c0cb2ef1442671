/// <summary>
/// A layer of the code editor that the line layout places its elements on (the overlay panel,
/// the attached visual hosts); ArrangeSlot asks it through IRectHitFilter whether to arrange an
/// element.
/// </summary>
public interface LayoutDestination
{
}
