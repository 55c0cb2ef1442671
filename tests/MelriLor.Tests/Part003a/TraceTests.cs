using System;
using System.IO;
using System.Linq;
using System.Threading;
using ZalmeZa.Debugging;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class TraceTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "melrilor-trace-" + Guid.NewGuid().ToString("N"));

		public TraceTests() => Directory.CreateDirectory(folder);

		public void Dispose() => Directory.Delete(folder, true);

		/// <summary>
		/// What the reader's caller hands in to read the tracepoint configuration stored with each
		/// tracepoint: the style byte that TracepointSchema and WatchExpressionFactory write, then
		/// the schema.
		/// </summary>
		class StoredSchemaParser : IRequestParser
		{
			public IQueueWriter Parse(ref BinaryCursor cursor, ProviderAdapters.EncodedTextReader reader) => throw new NotSupportedException();

			public IStyleApplier ParseAhead(ref BinaryCursor cursor, ProviderAdapters.EncodedTextReader reader)
			{
				switch (cursor.ReadByte())
				{
					case 1:
						return TracepointSchema.Deserialize(ref cursor, reader);
					case 2:
						return new WatchExpressionFactory();
					default:
						return null;
				}
			}
		}

		/// <summary>
		/// One hit's values as the recorder packs them: a length byte before each value.
		/// </summary>
		static ByteReader Pack(params byte[][] values) => new ByteReader(values.SelectMany(v => new[] { (byte)v.Length }.Concat(v)).ToArray());

		static string Values(ITraceEvent traceEvent)
		{
			var data = new ByteReader(traceEvent.Data);
			var values = ((TracepointSchema)((TraceEventSource)traceEvent.Tracepoint).Schema).ReadRecords(ref data, false);
			return string.Concat(values.Records.Select(r => r.Spec.Prefix + r.ToValueNode()));
		}

		[Fact]
		public void TracepointHitsAreRecordedReadBackAndNavigated()
		{
			string[] source = { "\tGIGATRACEPOINT(\"loop\", 1, \"i=%d, sum=%x\", i, sum); // each pass", "\ti++;" };
			var tracepoint = Tracepoint.Parse(source, 11, null);
			Assert.Equal(("\"loop\"", "1", "i=%d, sum=%x"), (tracepoint.NameSegment.Text, tracepoint.IndexName, tracepoint.FormatText));
			Assert.Equal(new[] { "i", "sum" }, tracepoint.ArgumentTexts);
			var schema = TracepointSchema.FromExpressions(source, "loop", null);
			Assert.Equal(new[] { TracepointSchema.ValueKind.Default, TracepointSchema.ValueKind.Hexadecimal }, schema.Variables.Select(v => v.Kind).ToArray());

			string path = Path.Combine(folder, "run.trace");
			using (var writer = new TraceFileRecorder(path, null, new IndexRange(0, 255), 4, null, null, null, null))
			{
				var group = (TraceFileRecorder.TracepointGroup)writer.AddTracepoint(new PersistentTracepointLocation("main.c", null, "12"), "loop", TracepointTypeIcon.SourceLine);
				var physical = (TraceFileRecorder.PhysicalTracepoint)group.CreatePhysicalTracepoint(new SourceLocation3("/src/main.c", 11), null, schema, null);
				for (int i = 0; i < 10; i++)
					physical.Write(new[] { Pack(BitConverter.GetBytes(i), BitConverter.GetBytes(i * i)) });
				writer.Close();
				writer.GetEventDescription(5, true).IsFavorite = true;
				writer.SaveViewState(new TraceViewingPreferences());
			}

			using (var reader = new TraceFileReader(path, null, new StoredSchemaParser()))
			using (var session = new TraceViewingSession(reader, new Dispatcher(), false, 3, null))
			{
				Assert.Equal(10, reader.Count);
				var group = reader.Frames.Single();
				Assert.Equal(("loop", 10, "main.c:12"), (group.Name, group.EventCount, group.Tracepoints.Single().SourceLocation.ToString()));
				Assert.NotNull(reader.LoadViewState().Preferences);

				var initial = session.InitialEvent;
				Assert.Equal("i=3, sum=0x9", Values(initial));
				var navigator = session.Navigator;
				navigator.SetSelectedEvents(GreekStage.InitialSelection, false, initial);
				Assert.Equal("4/10 events", navigator.CurrentEventLabel);
				Assert.Same(group, navigator.SelectedTracepoints.Single());
				Assert.True(navigator.Navigate(OnOffState.StackPointerView, PowerState.MoveNext));
				Assert.Equal("i=4, sum=0x10", Values(navigator.SelectedEvents.Single()));
				Assert.Equal(10, session.IterateAllEvents().Size);
				Assert.Equal(new[] { 5 }, Enumerable.Range(0, 10).Where(i => reader.GetEventDescription(i, false)?.IsFavorite == true));
			}
		}

		[Fact]
		public void ReplaySessionSavesWatchedSeriesThatReplayAndExportToCsv()
		{
			var dispatcher = new SynchronousDispatcher(null);
			var graphPreferences = new ValueHolder<DebuggerGraphPreferences>();
			var watchPreferences = new ValueHolder<LiveWatchPreferences>();
			var saved = new MemoryStream();
			using (var session = new ReplaySession(dispatcher, graphPreferences, watchPreferences, null))
			{
				var counterNode = new ExpressionErrorResult("counter", new WrappedScalarValue(ScalarValue.CreateInteger(0, 32, true, false))) { FullName = "counter" };
				var temperatureNode = new ExpressionErrorResult("temperature", new WrappedScalarValue(ScalarValue.FromDouble(20.5))) { FullName = "temperature" };
				Assert.Equal(WatchValueFactory.WatchKinds.HistoricalScalarKind, WatchValueFactory.GetWatchKind(counterNode, false));
				using (var counter = WatchValueFactory.CreateWatch(counterNode, dispatcher, null, session, false))
				using (var temperature = WatchValueFactory.CreateWatch(temperatureNode, dispatcher, null, session, false))
				{
					// Each watch takes the values that the debugger reports for its expression.
					for (int i = 1; i < 5; i++)
					{
						Thread.Sleep(5);
						counter.Matches(counterNode, new WrappedScalarValue(ScalarValue.CreateInteger((ulong)i, 32, true, false)));
						if (i % 2 == 0)
							temperature.Matches(temperatureNode, new WrappedScalarValue(ScalarValue.FromDouble(20.5 + i)));
					}
					Assert.Equal(5, counter.Document.RowCount);
					string csv = Path.Combine(folder, "series.csv");
					new SeriesCsvExporter(new[] { (IRowSourceEx)counter.Document, (IRowSourceEx)temperature.Document }, new PortableValueFormattingOptions()).WriteCsv(csv);
					var rows = File.ReadAllLines(csv).Select(l => l.Split(',')).ToArray();
					Assert.Equal(new[] { "Time", "counter", "temperature" }, rows[0]);
					Assert.Equal(new[] { "0", "1", "2", "3", "4" }, rows.Skip(1).Select(r => r[1]).Distinct());
					Assert.Equal(new[] { "20.5", "22.5", "24.5" }, rows.Skip(1).Select(r => r[2]).Where(v => v != "").Distinct());
					Assert.Equal(rows.Skip(1).Select(r => double.Parse(r[0])).OrderBy(t => t), rows.Skip(1).Select(r => double.Parse(r[0])));
					session.Save(saved);
				}
			}
			Assert.Equal(new[] { "counter", "temperature" }, ReplaySession.ReadExpressionNames(new MemoryStream(saved.ToArray())));

			using (var session = new ReplaySession(dispatcher, graphPreferences, watchPreferences, new MemoryStream(saved.ToArray())))
			{
				session.SubscribeToVariable("counter", out IRowSource counter);
				session.SubscribeToVariable("temperature", out IRowSource temperature);
				var counterSeries = (IRowSourceEx)counter;
				var temperatureSeries = (IRowSourceEx)temperature;
				// The replayed samples, then the gap marker that a new subscription adds after them.
				Assert.Equal(new[] { "0", "1", "2", "3", "4", "NaN" }, Enumerable.Range(0, counterSeries.RowCount).Select(i => counterSeries.GetOffset(i).ToString()));
				Assert.Equal(new[] { "20.5", "22.5", "24.5", "NaN" }, Enumerable.Range(0, temperatureSeries.RowCount).Select(i => temperatureSeries.GetOffset(i).ToString()));
			}
		}

		[Fact]
		public void WatchSnapshotsRecordedInATraceReplayThroughTheirExpressionIndex()
		{
			// A watched structure with one field, as the debugger hands it over when the program stops.
			var count = new ExpressionErrorResult("count", new WrappedScalarValue(ScalarValue.CreateInteger(7, 32, true, false))) { FullName = "state.count", Type = "int" };
			var state = new ExpressionErrorResult("state", new TextValue("{...}", TraceEventFlags.Call), new IDebugNode[] { count }) { FullName = "state", Type = "struct S" };
			var index = new ExpressionIndexBuilder();
			var mapping = index.CreateMapping(null);
			var snapshot = new TraceCodec.ExpressionSnapshot(TraceCodec.BuildValueNode(state, null, new PortableValueFormattingOptions(), mapping), 0, 0);
			var stop = new TraceCodec.ThreadsReport
			{
				Threads = new[] { new TraceCodec.ThreadInfo { ThreadName = "1", DisplayName = "main thread", Frames = new[] { new TraceCodec.FrameInfo { ModuleName = "prog", FileId = 1, Line = 11, FunctionName = "main" } } } },
			};
			var packet = new MemoryStream();
			var packetWriter = new PrimitiveWriter(packet, false);
			stop.WriteThreadsReport(packetWriter, new[] { snapshot });

			string path = Path.Combine(folder, "watch.trace");
			var storedIndex = new MemoryStream();
			using (var writer = new TraceFileRecorder(path, null, new IndexRange(0, 255), 0, null, null, null, null))
			{
				var group = (TraceFileRecorder.TracepointGroup)writer.AddTracepoint(new PersistentTracepointLocation("main.c", null, "12"), "stop", TracepointTypeIcon.SourceLine);
				var physical = (TraceFileRecorder.PhysicalTracepoint)group.CreatePhysicalTracepoint(new SourceLocation3("/src/main.c", 11), null, new WatchExpressionFactory(), null);
				mapping.SetRangeEnd(physical.Write(new[] { new ByteReader(packet.ToArray()) }));
				writer.Close();
			}
			index.Save(storedIndex);

			using (var reader = new TraceFileReader(path, null, new StoredSchemaParser()))
			{
				var recorded = TraceNavigator.CreateEventAt(reader, 0);
				var data = new ByteReader(recorded.Data);
				var resolved = ((ITracepointResolver)((TraceEventSource)recorded.Tracepoint).Schema).ResolveTracepoint(recorded.Tracepoint, ref data, GlobalExpressionIndex.Load(new MemoryStream(storedIndex.ToArray())));
				Assert.Equal("main", resolved.Snapshot.Threads.Single().Frames.Single().FunctionName);

				var replayed = resolved.Variables.Locate(0, 0).Evaluate(new WatchExpressionRequest("state"), PermissionFlags.None);
				var field = replayed.Children.Items.Single();
				Assert.Equal(("count", "state.count", "int", "7"), (field.Name, field.FullName, field.Type, field.Value.Format(new PortableValueFormattingOptions())));
				Assert.Equal("struct S", replayed.Type);
				var key = resolved.Variables.FindKey(mapping.Diff(count, state)).Value;
				Assert.Equal("state", key.Name);
				Assert.Equal(new[] { "count" }, key.Frames);
				Assert.Equal(0, GlobalExpressionIndex.Load(new MemoryStream(storedIndex.ToArray())).CreateBinding(mapping.Diff(count, state)).TraceEventNumber);
			}
		}
	}
}
