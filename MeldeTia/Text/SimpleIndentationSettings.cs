/*
 * Value type pairing an indentation mode with a size; the tabs flag is derived from Mode, and
 * IndentText builds one indentation level from both.
 */
namespace MeldeTia.Text
{
	public struct SimpleIndentationSettings
	{
		public IndentationMode Mode;
		[DisplayInfo("Spaces Per Level", "Specifies the number of spaces per indentation level")]
		public int IndentSize;

		public bool InsertTabs => Mode == IndentationMode.Tabs;

		public void SetTabsMode(bool value)
		{
			Mode = value ? IndentationMode.Tabs : IndentationMode.Spaces;
		}
		public SimpleIndentationSettings(int indentSize, bool insertTabs)
		{
			IndentSize = indentSize;
			Mode = insertTabs ? IndentationMode.Tabs : IndentationMode.Spaces;
		}

		public string IndentText
		{
			get
			{
				// Tabs mode yields a single tab whatever IndentSize is; spaces mode with
				// IndentSize 4 yields four spaces.
				if (!InsertTabs)
					return new string(' ', IndentSize);
				return "\t";
			}
		}

		public override string ToString()
		{
			return $"Size={IndentSize}, Mode=" + (InsertTabs ? "Tabs" : "Spaces");
		}
	}
}
