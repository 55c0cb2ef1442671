/*
 * Indexes switch arguments by name, case-insensitively, when constructed: an argument starting
 * with "--", or with "/" when slashed switches are allowed. The HasOption overloads look a name up
 * and, for value forms, take the next one or two arguments only if none of them is itself a
 * switch, marking them used. GetPositionalArguments returns every argument that is neither a
 * switch nor consumed, so it reflects only value lookups made before it is called.
 */
using System;
using System.Collections.Generic;

public class CommandLineParser
{
	readonly string[] _args;
	readonly Dictionary<string, int> _switchLocations;
	readonly bool _allowSlashedSwitches;
	bool[] _wasUsed;
	bool _unusedArgumentsRetrived;

	public CommandLineParser(string[] args, bool allowSlashedSwitches)
	{
		_args = args;
		_allowSlashedSwitches = allowSlashedSwitches;
		_switchLocations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		_wasUsed = new bool[args.Length];
		for(int i=0; i<args.Length; i++)
		{
			if(TryGetSwitchName(args[i], out var sw))
			{
				// A repeated switch keeps the position of its last occurrence, so its values are
				// read after that one.
				_switchLocations[sw] = i;
				_wasUsed[i] = true;
			}
		}
	}

	/// <summary>
	/// Strips every leading '/' and '-', so HasOption("--out"), HasOption("/out") and
	/// HasOption("out") all find the switch "out".
	/// </summary>
	private static string ExtractSwitchName(string arg)
	{
		return arg.TrimStart('/', '-');
	}

	public bool HasOption(string name)
	{
		return _switchLocations.ContainsKey(ExtractSwitchName(name));
	}

	public bool HasOption(string name, out string value)
	{
		// With args {"--out", "a.txt"}, loc is 0, index 1 is in range and "a.txt" is not a switch,
		// so value is "a.txt"; with {"--out", "--v"} it returns false.
		if(!_switchLocations.TryGetValue(ExtractSwitchName(name),out var loc)
			|| loc + 1 >= _args.Length
			|| TryGetSwitchName(_args[loc + 1], out var sw))
		{
			value = null;
			return false;
		}

		value = _args[loc + 1];
		_wasUsed[loc + 1] = true;
		return true;
	}

	public bool HasOption(string name, out string firstValue, out string secondValue)
	{
		if (!_switchLocations.TryGetValue(ExtractSwitchName(name), out var loc)
			|| loc + 2 >= _args.Length
			|| TryGetSwitchName(_args[loc + 1], out var sw)
			|| TryGetSwitchName(_args[loc + 2], out sw))
		{
			firstValue = null;
			secondValue = null;
			return false;
		}

		firstValue = _args[loc + 1];
		secondValue = _args[loc + 2];
		_wasUsed[loc + 1] = _wasUsed[loc + 2] = true;
		return true;
	}

	bool TryGetSwitchName(string text, out string switchName)
	{
		// A single dash does not make a switch, so "-x" counts as a value or positional argument.
		if (text.StartsWith("--"))
		{
			switchName = text.Substring(2);
			return true;
		}

		if (_allowSlashedSwitches && text.StartsWith("/"))
		{
			switchName = text.Substring(1);
			return true;
		}

		switchName = null;
		return false;
	}

	public string[] GetPositionalArguments()
	{
		_unusedArgumentsRetrived = true;
		List<string> ret = new List<string>();

		for (int i = 0; i < _args.Length; i++)
			if (!TryGetSwitchName(_args[i], out var switchName) && !_wasUsed[i])
				ret.Add(_args[i]);

		return ret.ToArray();
	}
}
