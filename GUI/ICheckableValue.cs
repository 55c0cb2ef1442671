public interface ICheckableValue
{
	object Value { get; }
	bool IsChecked { get; set; }
}
