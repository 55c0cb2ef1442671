/*
 * Persists serial port settings in an XML file, keyed by port name, and hands out editable models
 * for single ports. Each model changes the shared port object held by the store. Whenever
 * committed values differ, the model asks the store to save, and the store merges its entries into
 * whatever the file currently holds before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Terminal.LowLevel;
using SerialPort = ZalmeZa.Terminal.LowLevel.DeviceTerminalSettings.ConnectionSettings.Serial;

public class SerialSettingsStore
{
	readonly string _FileName;
	/// <summary>
	/// Write time of the file as of the last load or save. It lets Load skip rereading a file this
	/// store has already seen.
	/// </summary>
	DateTime _LastSaveTime;
	bool _NeedsSave;
	Dictionary<string, SerialPort> _SerialPortSettings = new Dictionary<string, SerialPort>();
	public readonly ConnectionRegistry Connections = new ConnectionRegistry();

	public SerialSettingsStore(string fileName)
	{
		_FileName = fileName;
	}

	void Load()
	{
		if (!File.Exists(_FileName))
			return;
		// If the timestamp equals the one recorded at the last load or save, the file is treated
		// as unchanged and is not parsed.
		var ct = File.GetLastWriteTime(_FileName);
		if (ct == _LastSaveTime)
			return;
		try
		{
			var rs = XmlSerializationHelper.LoadFile<LowLevelTerminalSettingsCollection>(_FileName, new Type[0]);
			if (rs != null)
			{
				var loaded = rs.ToDictionary();
				// Ports already handed out keep their objects so models created earlier stay live.
				foreach (var key in loaded.Keys.ToList())
				{
					if (_SerialPortSettings.TryGetValue(key, out var existing))
					{
						// For a port already known, the loaded values are copied into the existing
						// object, and that object replaces the loaded one in the new dictionary.
						loaded[key].AdvancedSettings.CopyTo(existing.AdvancedSettings);
						loaded[key] = existing;
					}
				}
				_SerialPortSettings = loaded;
				_LastSaveTime = ct;
			}
		}
		catch
		{
		}
	}

	void SaveMerged()
	{
		try
		{
			var dir = Path.GetDirectoryName(_FileName);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			Dictionary<string, SerialPort> currentSettings = null;
			// The file is reread so that ports stored there but absent from memory survive.
			// In-memory entries then overwrite same-named ones.
			if (File.Exists(_FileName))
				currentSettings = XmlSerializationHelper.LoadFile<LowLevelTerminalSettingsCollection>(_FileName, new Type[0])?.ToDictionary();
			if (currentSettings == null)
				currentSettings = new Dictionary<string, SerialPort>();
			foreach (var s in _SerialPortSettings)
				currentSettings[s.Key] = s.Value;
			var toSave = new LowLevelTerminalSettingsCollection()
			{
				SerialPorts = currentSettings.Values.ToArray(),
			};
			XmlSerializationHelper.SaveFile(toSave, _FileName, new Type[0]);
			// The new write time is recorded so the next Load skips rereading the file just
			// written.
			_LastSaveTime = File.GetLastWriteTime(_FileName);
			_NeedsSave = false;
		}
		catch
		{
		}
	}

	void SaveLater(SerialPort port)
	{
		_NeedsSave = true;
		// Despite the name, the save happens at once; the port argument is not used.
		SaveMerged();
	}

	public SerialSettingsModel GetSerialModel(string portName)
	{
		if (portName == null)
			return null;
		Load();
		// An unknown port name gets a default entry with only ComPortName set. It reaches the file
		// only after its model commits a change.
		if (!_SerialPortSettings.TryGetValue(portName, out var port))
			_SerialPortSettings[portName] = port = new SerialPort() { ComPortName = portName };
		return new SerialSettingsModel(this, port);
	}

	/// <summary>
	/// Edit model for one port. MutableSettings is a working copy, and CommittedSettings is the
	/// store's shared object.
	/// </summary>
	public class SerialSettingsModel : NotifyPropertyChangedImpl, ISerialTerminalSettingsModel, IEditable
	{
		readonly SerialSettingsStore _Owner;
		readonly SerialPort _Model;
		string _UncommittedBaudRate;
		SerialPort.AdvancedSerialPortSettings _MutableSettings;
		bool _IsEditing;

		public SerialSettingsModel(SerialSettingsStore owner, SerialPort model)
		{
			_Owner = owner;
			_Model = model;
			_UncommittedBaudRate = model.AdvancedSettings.BaudRate.ToString();
			// Uses the property setter so the MutableSettings change notification is raised.
			MutableSettings = _Model.AdvancedSettings.Clone();
		}
		public string UncommittedBaudRate
		{
			get => _UncommittedBaudRate;
			set
			{
				if (_UncommittedBaudRate == value)
					return;
				_UncommittedBaudRate = value;
				OnPropertyChanged(nameof(UncommittedBaudRate));
			}
		}

		public event EventHandler SettingsChanged;

		public SerialPort.AdvancedSerialPortSettings MutableSettings
		{
			get => _MutableSettings;
			private set
			{
				_MutableSettings = value;
				OnPropertyChanged(nameof(MutableSettings));
			}
		}

		public bool IsEditing
		{
			get => _IsEditing;
			set
			{
				_IsEditing = value;
				OnPropertyChanged(nameof(IsEditing));
				// Starting an edit discards earlier uncommitted changes by taking a fresh clone.
				// Ending an edit copies the working values back and saves, but only when they
				// differ from the committed ones.
				if (value)
					MutableSettings = _Model.AdvancedSettings.Clone();
				else if (!MutableSettings.EqualsTo(_Model.AdvancedSettings))
				{
					MutableSettings.CopyTo(_Model.AdvancedSettings);
					SaveLater();
				}
			}
		}

		void SaveLater()
		{
			_Owner.SaveLater(_Model);
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// A new array is built on each access; entries that fail to parse become 0 and are
		/// dropped.
		/// </summary>
		public int[] SuggestedBaudRates => "9600;19200;38400;57600;74880;115200".Split(';').Select(x => { if (int.TryParse(x, out var rs)) return rs; return 0; }).Where(x => x != 0).ToArray();
		public SerialPort.AdvancedSerialPortSettings CommittedSettings => _Model.AdvancedSettings;

		public void CommitBaudRate()
		{
			// Text that is not an integer is ignored. A valid rate always updates the working copy
			// but saves only when the committed rate actually changes.
			if (int.TryParse(_UncommittedBaudRate, out var br))
			{
				MutableSettings.BaudRate = br;
				if (_Model.AdvancedSettings.BaudRate != br)
				{
					_Model.AdvancedSettings.BaudRate = br;
					SaveLater();
				}
			}
		}
	}
}
