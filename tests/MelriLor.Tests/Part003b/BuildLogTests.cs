using System.Linq;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;
using ZalmeZa.RegularExpressions;
using ZalmeZa.Tools;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class BuildLogTests
	{
		static MessageSpan Line(string text) => new MessageSpan(text, LogLineKind.NonParsedRegular);

		[Fact]
		public void LinesOfAPendingMessageCommitWhenItCompletes()
		{
			var status = new ObservableBuildStatus(SimpleBuildOperationType.Build, false, "demo");
			// The host dispatcher of the stand-in shell, which gives the log its update timer.
			var log = new AdvancedBuildLog(new Dispatcher(), status, BuildLogCategory.Build, null);
			log.AppendLine(Line("Building a.c"), null, null, null);
			var error = log.CreatePendingMessage(null, null);
			log.AppendLine(Line("a.c:3: error: x undeclared"), null, error, null);
			log.AppendLine(Line("  int y = x;"), null, error, null);
			var warning = log.CreatePendingMessage(null, null);
			log.AppendLine(Line("a.c:9: warning: unused"), null, warning, null);

			var context = new AdvancedBuildLog.DocumentSyncContext();
			Assert.Equal(4, log.SynchronizeToDocument(ref context).Lines.Count);
			Assert.Equal(3, context.TemporaryLines.Length);
			Assert.Equal(-1, log.LocateSpecificMessage((IAttachableMessage)error));

			error.Complete(new BuildMessage2 { MessageType = ParsedBuildMessageType.Error, Message = "x undeclared" }, 0);
			warning.Cancel();
			Assert.True(log.HasErrors);
			Assert.Equal(1, log.MessageCounts.ErrorCount);
			Assert.Equal(1, log.LocateSpecificMessage((IAttachableMessage)error));
			Assert.Equal(2, log.LocateNextMessage(NavigationDirection.Right, 0));
			Assert.Equal(2, log.LocateNextMessage(NavigationDirection.Down, 0));
			Assert.Equal(1, log.LocateNextMessage(NavigationDirection.Up, 3));
			Assert.Equal(-1, log.LocateNextMessage(NavigationDirection.Up, 2));

			context = new AdvancedBuildLog.DocumentSyncContext();
			var lines = log.SynchronizeToDocument(ref context).Lines;
			Assert.Equal(new[] { "Building a.c", "a.c:3: error: x undeclared", "  int y = x;", "a.c:9: warning: unused" }, lines.Select(l => l.Content.Text));
			Assert.Null(context.TemporaryLines);

			// Past the first updates, the messages reach AllMessages on the timer or once the log completes.
			log.Complete(CompletionStatus.Failure, null);
			Assert.True(log.Completed);
			Assert.Single(log.AllMessages);
		}

		[Fact]
		public void ExpressionSheetsAndCMakeRegexesLoadFromXml()
		{
			var sheet = new RegularExpressionSheet
			{
				Items = new RegularExpressionSheet.Item[]
				{
					new RegularExpressionSheet.RuleGroup
					{
						Name = "gcc",
						Children = new RegularExpressionSheet.Item[] { new RegularExpressionSheet.Rule { Name = "error", RegularExpression = @"^(.*):(\d+): error: (.*)$", Mappings = new[] { new RegularExpressionSheet.FieldMapping { Field = "File", GroupIndex = 1 } } } },
					},
				},
			};
			var loaded = XmlSerializationHelper.FromXmlString<RegularExpressionSheet>(XmlSerializationHelper.ToXmlString(sheet));
			var rule = (RegularExpressionSheet.Rule)((RegularExpressionSheet.RuleGroup)loaded.Items.Single()).Children.Single();
			Assert.True(rule.IsEnabled);
			Assert.Equal("a.c", rule.CreateRegex().Match("a.c:3: error: x").Groups[rule.Mappings[0].GroupIndex].Value);

			var regexes = XmlSerializationHelper.FromXmlString<CMakeRegexes>(XmlSerializationHelper.ToXmlString(new CMakeRegexes { Message = new MeldeTia.SerializableCompiledRegex { Pattern = "^CMake (Error|Warning) at (.*):([0-9]+)" } }));
			Assert.Equal("CMakeLists.txt", regexes.Message.Regex.Match("CMake Error at CMakeLists.txt:4 (project):").Groups[2].Value);
		}
	}
}
