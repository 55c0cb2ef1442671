using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class TextAndQueueTests
	{
		static string Describe(ArgumentTokenizer.TokenSpan[] spans, string line) => string.Join(" | ", spans.Select(s => s.Kind + ":" + s.Extract(line)));

		[Fact]
		public void ArgumentTokenizerSplitsCommandArgumentsAndCarriesEscapedLineEnds()
		{
			var tokenizer = new ArgumentTokenizer();
			var state = ArgumentTokenizer.TokenKind.None;
			string line = "add_executable(app \"main c.c\" ${SRC} # comment";
			Assert.Equal("Unquoted:add_executable | Bracket:( | Unquoted:app | DoubleQuoted:\"main c.c\" | Unquoted:${SRC} | Comment:# comment", Describe(tokenizer.Tokenize(line, ref state), line));
			Assert.Equal(ArgumentTokenizer.TokenKind.None, state);

			// A quote left open closes at the end of the line, unless the line ends with a backslash.
			tokenizer.Tokenize("set(X \"first", ref state);
			Assert.Equal(ArgumentTokenizer.TokenKind.None, state);
			tokenizer.Tokenize("set(X \"first\\", ref state);
			Assert.Equal(ArgumentTokenizer.TokenKind.DoubleQuoted, state);
			string next = "second\" y)";
			Assert.Equal("DoubleQuoted:second\" | Unquoted:y | Bracket:)", Describe(tokenizer.Tokenize(next, ref state), next));

			var parts = new List<ArgumentTokenizer.TokenSpan>();
			string word = "lib${NAME}.a";
			tokenizer.SplitByVariables(word, new ArgumentTokenizer.TokenSpan { Kind = ArgumentTokenizer.TokenKind.Unquoted, Start = 0, End = word.Length }, parts);
			Assert.Equal("Unquoted:lib | VariableStart:${NAME} | Unquoted:.a", Describe(parts.ToArray(), word));
		}

		[Fact]
		public void JsonWriterIndentsLinesByScope()
		{
			var writer = new JsonWriter();
			writer.WriteLine("{");
			using (writer.IndentScope())
			{
				writer.WriteLine("\"a\": [");
				using (writer.IndentScope())
					writer.WriteLine("1");
				writer.WriteLine("]");
				writer.AppendToLastLine(",");
			}
			writer.WriteLine("}");

			Assert.Equal(new[] { "{", "\t\"a\": [", "\t\t1", "\t],", "}" }, writer.GetLines());
		}

		[Fact]
		public void BlockingQueueHandsItemsToConsumersAndEndsAfterCompleteAdding()
		{
			using (var queue = new BlockingQueue<int>(2))
			{
				var received = new List<int>();
				var consumer = new Thread(() =>
				{
					while (true)
					{
						int item = queue.Dequeue(5000);
						if (queue.IsCompleted)
							break;
						received.Add(item);
					}
				});
				consumer.Start();
				for (int i = 1; i <= 10; i++)
					queue.Enqueue(i);
				queue.CompleteAdding();
				Assert.True(consumer.Join(10000));
				Assert.Equal(Enumerable.Range(1, 10), received);
			}

			// An item that TryEnqueue adds past the limit takes no slot, so dequeuing it frees none.
			var bounded = new BlockingQueue<int>(1);
			bounded.TryEnqueue(1);
			bounded.TryEnqueue(2);
			bounded.Dequeue();
			bounded.Dequeue();
			bounded.Enqueue(3);
			var producer = new Thread(() => bounded.Enqueue(4));
			producer.Start();
			Assert.False(producer.Join(200));
			Assert.Equal(3, bounded.Dequeue());
			Assert.True(producer.Join(5000));

			var closed = new BlockingQueue<string>(1);
			closed.Shutdown();
			Assert.Throws<QueueShutdownException>(() => closed.Dequeue(1000));
			Assert.Throws<QueueShutdownException>(() => closed.Enqueue("x"));
		}
	}
}
