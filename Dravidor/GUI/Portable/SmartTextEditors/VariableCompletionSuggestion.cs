/*
 * Builds completion suggestions from three sources, each with its own icon and SortOrder:
 * key/value variables (1), DictionaryEntry pairs marked EnvVariable (2) and SuggestionItem entries
 * (0). Both variable kinds insert "$(name)" and show "= value". SuggestionItem entries insert
 * SchemaElement as is and leave VariableValue null, so IsVariable is false for them.
 */
using System.Collections.Generic;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class VariableCompletionSuggestion : CompletionSuggestion
	{
		public readonly int SortOrder;
		public string VariableName => Label;

		public VariableCompletionSuggestion(KeyValuePair<string, string> p)
		{
			Icon = SettingTextSuggestionType.Variable;
			this.SortOrder = 1;
			Label = p.Key;
			InsertText = $"$({p.Key})";
			VariableValue = "= " + p.Value;
		}

		public VariableCompletionSuggestion(System.Collections.DictionaryEntry ev)
		{
			Icon = SettingTextSuggestionType.EnvVariable;
			this.SortOrder = 2;
			Label = ev.Key.ToString();
			InsertText = $"$({ev.Key})";
			string valueString = ev.Value.ToString() ?? "";
			// Long values are shortened for display: a 50-character value shows its first 40
			// characters followed by "...".
			if (valueString.Length > 40)
				valueString = valueString.Substring(0, 40) + "...";
			VariableValue = "= " + valueString;
		}

		public VariableCompletionSuggestion(SuggestionModel.SuggestionItem s)
		{
			this.SortOrder = 0;
			this.Icon = (s.Type == SuggestionModel.SuggestionKind.Directory) ? SettingTextSuggestionType.Folder : SettingTextSuggestionType.File;
			
			this.Label = this.InsertText = s.SchemaElement;
		}

		public string VariableValue { get; set; }

		public bool IsVariable => VariableValue != null;
	}
}
