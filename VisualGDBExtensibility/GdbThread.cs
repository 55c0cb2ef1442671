using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using VisualGDBExpressions;

namespace VisualGDBExtensibility
{
	public struct ThreadInfo
	{
		public readonly int Id;
		public readonly string TargetId;
		public readonly string Name;

		public ThreadInfo(int id, string targetId, string name)
		{
			Id = id;
			TargetId = targetId;
			Name = name;
		}
	}

	public enum ThreadInfoField
	{
		Name,
		TargetId,
		Details,
	}

	public struct ThreadInfoValue
	{
		public readonly string Text;

		public ThreadInfoValue(string text)
		{
			Text = text;
		}
	}

	[Flags]
	public enum StackFrameOptions
	{
		None = 0,
		ArgumentNames = 1,
		ArgumentValues = 2,
	}

	public class GdbThread
	{
		readonly GdbSession _Session;
		readonly int _Id;

		internal GdbThread(GdbSession session, int id)
		{
			_Session = session;
			_Id = id;
		}

		public int GetId() => _Id;

		public ThreadInfoValue GetInfo(ThreadInfoField field)
		{
			if (!_Session.Process.TryRunCommand("-thread-info " + _Id.ToString(CultureInfo.InvariantCulture), out MIRecord result))
				return default(ThreadInfoValue);
			MIValue.Tuple thread = result.Results.GetList("threads")?.Items.Count > 0 ? result.Results.GetList("threads").Items[0] as MIValue.Tuple : null;
			switch (field)
			{
				case ThreadInfoField.Name:
					return new ThreadInfoValue(thread?.GetString("name") ?? thread?.GetString("target-id"));
				case ThreadInfoField.TargetId:
					return new ThreadInfoValue(thread?.GetString("target-id"));
				default:
					return new ThreadInfoValue(thread?.GetString("details"));
			}
		}

		/// <summary>
		/// Moves the program counter of the thread without resuming it.
		/// </summary>
		public void SetNextStatement(ulong address, IRequestTag tag)
		{
			_Session.Process.RunCommand(string.Format("-data-evaluate-expression --thread {0} \"$pc = 0x{1:x}\"", _Id, address));
		}

		public IStackFrame[] GetStackFrames(StackFrameOptions options, int startFrame, int frameCount, IRequestTag tag)
		{
			GdbProcess process = _Session.Process;
			string range = frameCount < 0 ? "" : string.Format(" {0} {1}", startFrame, startFrame + frameCount - 1);
			using (process.AdaptTag(tag))
			{
				if (!process.TryRunCommand("-stack-list-frames --thread " + _Id.ToString(CultureInfo.InvariantCulture) + range, out MIRecord result))
					return null;
				List<GdbStackFrame> frames = new List<GdbStackFrame>();
				foreach (MIValue.Tuple frame in result.Results.GetList("stack")?.Items ?? new List<MIValue>())
				{
					if (frame.GetInt("level", 0) >= startFrame)
						frames.Add(new GdbStackFrame(process, _Id, frame));
				}

				if ((options & (StackFrameOptions.ArgumentNames | StackFrameOptions.ArgumentValues)) != 0 && process.TryRunCommand("-stack-list-arguments --thread " + _Id.ToString(CultureInfo.InvariantCulture) + " --simple-values" + range, out MIRecord arguments))
				{
					foreach (MIValue.Tuple frame in arguments.Results.GetList("stack-args")?.Items ?? new List<MIValue>())
					{
						int level = frame.GetInt("level", -1);
						foreach (GdbStackFrame stackFrame in frames)
							if (stackFrame.Level == level)
								stackFrame.Arguments = frame.GetList("args");
					}
				}
				return frames.ToArray();
			}
		}
	}

	public interface IStackFrame
	{
		int Level { get; }
		RawSourceLocation FileAndLine { get; }
		ulong Address { get; }
		string FunctionName { get; }
		string BuildArgumentsHint(bool names, bool values);
		IExpression[] GetLocals();
	}

	/// <summary>
	/// One frame of a thread's stack; made from a -stack-list-frames entry, or read with
	/// -stack-info-frame when first used.
	/// </summary>
	public class GdbStackFrame : IStackFrame
	{
		readonly GdbProcess _Process;
		internal readonly int ThreadNumber;
		readonly int _Level;
		MIValue.Tuple _Info;
		internal MIValue.List Arguments;

		public GdbStackFrame(GdbSessionWrapper session, int threadNumber, GdbCommandRunner.FrameSelector selector)
		{
			_Process = session.GetProcess();
			ThreadNumber = threadNumber;
			_Level = selector.Level;
		}

		internal GdbStackFrame(GdbProcess process, int threadNumber, MIValue.Tuple info)
		{
			_Process = process;
			ThreadNumber = threadNumber;
			_Info = info;
			_Level = info.GetInt("level", 0);
		}

		MIValue.Tuple Info
		{
			get
			{
				if (_Info == null && _Process.TryRunCommand("-stack-info-frame" + GdbCommandRunner.FormatContext(ThreadNumber, _Level), out MIRecord result))
					_Info = result.Results.Find("frame") as MIValue.Tuple;
				return _Info ?? new MIValue.Tuple();
			}
		}

		public int Level => _Level;
		public ulong Address => Info.GetULong("addr") ?? 0;
		public string FunctionName => Info.GetString("func");

		public RawSourceLocation FileAndLine
		{
			get
			{
				string file = Info.GetString("fullname") ?? Info.GetString("file");
				return new RawSourceLocation(new RawSourceFilePath(file), Info.GetInt("line", 0));
			}
		}

		public string BuildArgumentsHint(bool names, bool values)
		{
			if (Arguments == null)
				return null;
			StringBuilder hint = new StringBuilder();
			foreach (MIValue.Tuple argument in Arguments.Items)
			{
				if (hint.Length > 0)
					hint.Append(", ");
				if (names)
					hint.Append(argument.GetString("name"));
				if (names && values)
					hint.Append(" = ");
				if (values)
					hint.Append(argument.GetString("value") ?? "...");
			}
			return hint.ToString();
		}

		public IExpression[] GetLocals()
		{
			if (!_Process.TryRunCommand("-stack-list-variables" + GdbCommandRunner.FormatContext(ThreadNumber, _Level) + " --no-values", out MIRecord result))
				return null;
			ExpressionEvaluatorStateProvider context = new ExpressionEvaluatorStateProvider(_Process, this);
			List<IExpression> locals = new List<IExpression>();
			foreach (MIValue.Tuple variable in result.Results.GetList("variables")?.Items ?? new List<MIValue>())
			{
				IExpression expression = context.CreateExpression(variable.GetString("name"), 10, null, null);
				if (expression != null)
					locals.Add(expression);
			}
			return locals.ToArray();
		}
	}
}
