/*
 * Wraps a SetupAPI device information set: a constructor opens the set of present devices (all
 * classes, or one class GUID), and every instance method and each DeviceInfo it hands out work on
 * that one handle. EnumerateDevices and EnumerateComPorts walk the set by index, read instance IDs
 * and registry string properties, and filter for USB devices or for "(COMn)" names. GetDriverList
 * and InstallDriver use a DeviceInfo from the same set to list and install drivers. The static
 * helpers climb the device tree by instance ID without needing an open set. Dispose releases the
 * handle, so it must come after any lazy enumeration is finished.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Windows.Threading;
using System.Windows;
using System.ComponentModel;

/// <summary>Devices enumeration via Windows API</summary>
public class DeviceInfoSet : IDisposable
{
     public const int ApiVersion = 1;

     #region P/Invoke declarations

     /// <summary>
     /// CM_* calls return 0 on success; callers here treat any other value as failure.
     /// </summary>
     [DllImport("setupapi.dll", SetLastError = true)]
     static extern Int32 CM_Locate_DevNode(out Int32 pdnDevInst, string pDeviceID, int ulFlags);

     [DllImport("setupapi.dll")]
     static extern Int32 CM_Get_Parent(out Int32 pdnDevInst, Int32 dnDevInst, Int32 ulFlags);

     /// <summary>
     /// Maps an instance ID to its parent's instance ID by locating the devnode, asking for its
     /// parent and reading that parent's ID; returns null if either lookup fails.
     /// </summary>
     public static string GetParentDeviceId(string instanceID)
     {
          int inst;
          if (CM_Locate_DevNode(out inst, instanceID, 0) != 0)
               return null;

          int parent;
          if (CM_Get_Parent(out parent, inst, 0) != 0)
               return null;

          // 1024 characters, with Capacity - 1 (1023) passed as the length to leave room for the
          // terminator, which TrimEnd then strips from the result.
          StringBuilder builder = new StringBuilder(1024);
          CM_Get_Device_ID((IntPtr)parent, builder, builder.Capacity - 1, 0);
          return builder.ToString().TrimEnd('\0');
     }

     /// <summary>
     /// Used by GetStringProperty in two calls: first with a null buffer and size 0 to learn
     /// RequiredSize, then with a buffer of that size.
     /// </summary>
     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     [return: MarshalAs(UnmanagedType.Bool)]
     static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet,
     ref DeviceInfoData DeviceInfoData, DeviceProperty Property, out uint PropertyRegDataType,
     StringBuilder PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);

     /// <summary>
     /// Two overloads: the ref Guid form opens one class, the IntPtr form lets the default
     /// constructor pass IntPtr.Zero together with DIGCF_ALLCLASSES.
     /// </summary>
     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, [MarshalAs(UnmanagedType.LPTStr)] string Enumerator,
               IntPtr hwndParent, uint Flags);

     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, [MarshalAs(UnmanagedType.LPTStr)] string Enumerator,
               IntPtr hwndParent, uint Flags);


     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern bool SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData,
          IntPtr interfaceClassGuid, UInt32 MemberIndex, ref DeviceInterfaceData DeviceInterfaceData);

     /// <summary>
     /// Overloads that take a struct buffer or raw IntPtr arguments, so the size-only call can pass
     /// IntPtr.Zero.
     /// </summary>
     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref DeviceInterfaceData DeviceInterfaceData,
               ref DetailBuffer DeviceInterfaceDetailData, UInt32 DeviceInterfaceDetailDataSize,
               out UInt32 RequiredSize, ref DeviceInfoData DeviceInfoData);

     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref DeviceInterfaceData DeviceInterfaceData,
               IntPtr DeviceInterfaceDetailData, UInt32 DeviceInterfaceDetailDataSize,
               out UInt32 RequiredSize, IntPtr DeviceInfoData);

     /// <summary>
     /// The StringBuilder overload reads the ID; the IntPtr overload lets the enumerators pass
     /// IntPtr.Zero with size 0 just to obtain RequiredSize.
     /// </summary>
     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern Boolean SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet,
          ref DeviceInfoData DeviceInfoData, StringBuilder DeviceInstanceId, Int32 DeviceInstanceIdSize, out Int32 RequiredSize);

     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern Boolean SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet,
          ref DeviceInfoData DeviceInfoData, IntPtr DeviceInstanceId, Int32 DeviceInstanceIdSize, out Int32 RequiredSize);

     [DllImport("setupapi.dll", SetLastError = true)]
     static extern Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, UInt32 MemberIndex, ref DeviceInfoData DeviceInfoData);

     [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
     static extern Int32 CM_Get_Device_ID(IntPtr hDevInst, StringBuilder Buffer, Int32 BufferLen, Int32 ulFlags);

     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern Boolean SetupDiSetClassInstallParams(IntPtr DeviceInfoSet,
          ref DeviceInfoData DeviceInfoData, ref ClassInstallParams ClassInstallParams,
          Int32 ClassInstallParamsSize);

     [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
     static extern Boolean SetupDiCallClassInstaller(UInt32 InstallFunction,
          IntPtr DeviceInfoSet, ref DeviceInfoData DeviceInfoData);

     /// <summary>
     /// The explicit W entry point matches DriverInfoData, which is marshalled as Unicode.
     /// </summary>
     [DllImport("setupapi.dll", SetLastError = true)]
     static extern Boolean SetupDiEnumDriverInfoW(IntPtr DeviceInfoSet, ref DeviceInfoData DeviceInfoData,
          Int32 DriverType, Int32 MemberIndex, ref DriverInfoData DriverInfoData);

     [DllImport("setupapi.dll", SetLastError = true)]
     static extern Boolean SetupDiBuildDriverInfoList(IntPtr DeviceInfoSet, ref DeviceInfoData DeviceInfoData, int DriverType);

     [DllImport("setupapi.dll", SetLastError = true)]
     static extern Boolean SetupDiSetSelectedDevice(IntPtr DeviceInfoSet, ref DeviceInfoData DeviceInfoData);

     [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
     static extern Boolean SetupDiSetSelectedDriver(IntPtr DeviceInfoSet, ref DeviceInfoData DeviceInfoData, ref DriverInfoData DriverInfoData);

     [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
     static extern Boolean InstallSelectedDriver(IntPtr hwndParent, IntPtr DeviceInfoSet, IntPtr Reserved,
          Boolean backup, out Int32 rebootRequired);

     [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
     public static extern bool SetupCopyOEMInf(string SourceInfFileName, string OEMSourceMediaLocation,
          SourceMediaType OEMSourceMediaType, CopyStyle CopyStyle, string DestinationInfFileName,
          Int32 DestinationInfFileNameSize, IntPtr RequiredSize,
          string DestinationInfFileNameComponent);

     [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
     public static extern bool SetupUninstallOEMInf(string InfFileName, UninstallFlags Flags, IntPtr Reserved);

     #endregion

     /// <summary>
     /// Mirror of the native per-device record; Size must be set to Marshal.SizeOf before each
     /// enumeration call, as both enumerators do on every iteration.
     /// </summary>
     [StructLayout(LayoutKind.Sequential)]
     public struct DeviceInfoData
     {
          public int Size;
          public Guid ClassGuid;
          public uint DevInst;
          public IntPtr Reserved;
     }

     [Flags]
     private enum ClassFlags : uint
     {
          DIGCF_DEFAULT = 0x00000001,  // only valid with DIGCF_DEVICEINTERFACE
          DIGCF_PRESENT = 0x00000002,
          DIGCF_ALLCLASSES = 0x00000004,
          DIGCF_PROFILE = 0x00000008,
          DIGCF_DEVICEINTERFACE = 0x00000010
     }

     [Flags]
     private enum DriverFlags : int
     {
          GLOBAL = 0x00000001,
          CONFIGSPECIFIC = 0x00000002,
          CONFIGGENERAL = 0x00000004
     }

     /// <summary>
     /// Pack = 4 and Unicode strings of 256 characters give the layout the driver enumeration calls
     /// expect; GetDriverList sets Size before each call.
     /// </summary>
     [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
     public struct DriverInfoData
     {
          public Int32 Size;
          public Int32 DriverType;
          private IntPtr Reserved;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
          public String Description;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
          public String MfgName;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
          public String ProviderName;
          public System.Runtime.InteropServices.ComTypes.FILETIME DriverDate;
          public Int64 DriverVersion;
     };

     /// <summary>
     /// A size field followed by a fixed 512-character path buffer, filled by the struct overload
     /// of SetupDiGetDeviceInterfaceDetail.
     /// </summary>
     [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
     private struct DetailBuffer
     {
          public uint DevicePathSize;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
          public string DevicePath;
     };

     /// <summary>
     /// Size must be set to Marshal.SizeOf before the struct goes to SetupDiEnumDeviceInterfaces.
     /// </summary>
     [StructLayout(LayoutKind.Sequential)]
     public struct DeviceInterfaceData
     {
          public Int32 Size;
          public System.Guid InterfaceClassGuid;
          public Int32 Flags;
          public IntPtr Reserved;
     }

     /// <summary>
     /// Can be passed to the Guid constructor to open only devices of that class.
     /// </summary>
     public static readonly Guid PortsClassGuid = new Guid("{4d36e978-e325-11ce-bfc1-08002be10318}");

     /// <summary>
     /// Values stored in ClassInstallHeader; ChangeDeviceState uses PropertyChange (18), the same
     /// number it passes to SetupDiCallClassInstaller. The numbering skips from 41 to 48.
     /// </summary>
     private enum InstallFunction : int
     {
          SelectDevice = 1,
          InstallDevice = 2,
          AssignResources = 3,
          Properties = 4,
          Remove = 5,
          FirstTimeSetup = 6,
          FoundDevice = 7,
          SelectClassDrivers = 8,
          ValidateClassDrivers = 9,
          InstallClassDrivers = 10,
          CalcDiskSpace = 11,
          DestroyPrivateData = 12,
          ValidateDriver = 13,
          MoveDevice = 14,
          Detect = 15,
          InstallWizard = 16,
          DestroyWizardData = 17,
          PropertyChange = 18,
          EnableClass = 19,
          DetectVerify = 20,
          InstallDeviceFiles = 21,
          UnRemove = 22,
          SelectBestCompatDrv = 23,
          AllowInstall = 24,
          RegisterDevice = 25,
          NewDeviceWizardPreSelect = 26,
          NewDeviceWizardSelect = 27,
          NewDeviceWizardPreAnalyze = 28,
          NewDeviceWizardPostAnalyze = 29,
          NewDeviceWizardFinishInstall = 30,
          Unused1 = 31,
          InstallInterfaces = 32,
          DetectCancel = 33,
          RegisterCoInstallers = 34,
          AddPropertyPageAdvanced = 35,
          AddPropertyPageBasic = 36,
          Reserved1 = 37,
          Troubleshooter = 38,
          PowerMessageWake = 39,
          AddRemotePropertyPageAdvanced = 40,
          UpdateDriverUI = 41,
          FinishInstallAction = 48
     }

     /// <summary>
     /// Header.Size holds the size of this header alone, while the size of the whole
     /// ClassInstallParams is passed separately to SetupDiSetClassInstallParams.
     /// </summary>
     [StructLayout(LayoutKind.Sequential)]
     private struct ClassInstallHeader
     {
          public Int32 Size;
          public InstallFunction InstallFunction;
     }

     /// <summary>
     /// Property codes passed through GetStringProperty: FriendlyName and DeviceDesc feed the COM
     /// port scan, DeviceDesc, HardwareId and Driver feed EnumerateDevices.
     /// </summary>
     private enum DeviceProperty : int
     {
          DeviceDesc = 0x00000000,
          HardwareId = 0x00000001,
          Driver = 0x00000009,
          FriendlyName = 0x0000000C,
     }

     /// <summary>
     /// Header first, then the state change and its scope and profile; ChangeDeviceState fills
     /// every field before handing it over.
     /// </summary>
     private struct ClassInstallParams
     {
          public ClassInstallHeader Header;
          public int StateChange;
          public int Scope;
          public int HwProfile;
     }

     /// <summary>
     /// Numbered from 1, so Enable = 1, Disable = 2 up to Stop = 5; ChangeDeviceState casts the
     /// value straight into StateChange.
     /// </summary>
     public enum ClassInstallState : int
     {
          Enable = 1, // Enables the device.
          Disable, // Disables the device.
          PropertyChange, // The properties of the device have changed.
          Start, // Starts the device (adds the current hardware profile).
          Stop // Stops the device (removes the current hardware profile).
     }

     /// <summary>
     /// Flag bits for SetupCopyOEMInf; NewerOrSame and Newer share bit 0x0004, so they are equal
     /// values.
     /// </summary>
     public enum CopyStyle : int
     {
          None = 0x0000,
          DeleteSource = 0x0001,
          ReplaceOnly = 0x0002,
          NewerOrSame = 0x0004,
          Newer = 0x0004,
          NoOverwrite = 0x0008,
          NoDecomp = 0x0010,
          LanguageAware = 0x0020,
          SourceAbsolute = 0x0040,
          SourcePathAbsolute = 0x0080,
          InUseNeedsReboot = 0x0100,
          ForceInUse = 0x0200,
          NoSkip = 0x0400,
          CabinetContinuation = 0x0800,
          ForceNoOverwrite = 0x1000,
          ForceNewer = 0x2000,
          WarnIfSkip = 0x4000,
          NoBrowse = 0x8000,
          NewerOnly = 0x10000,
          Reserved = 0x20000,
          OemInfCatalogOnly = 0x40000,
          ReplaceBootFile = 0x80000,
          NoPrune = 0x100000
     }

     public enum SourceMediaType : int
     {
          None = 0,         // No source media information
          Path = 1,         // PszSourceMedia points to a path
          Url = 2,         // PszSourceMedia points to a URL
          Max = 3,
     }

     public enum UninstallFlags : uint
     {
          None = 0,
          ForceDelete = 1,
     }

     #region IDisposable Members

     /// <summary>
     /// Frees the handle from SetupDiGetClassDevs; DeviceInfo objects and unfinished iterators from
     /// this set rely on it staying open.
     /// </summary>
     public void Dispose()
     {
          if (m_deviceInfoSet != IntPtr.Zero)
               SetupDiDestroyDeviceInfoList(m_deviceInfoSet);
     }

     #endregion


     /// <summary>
     /// Handle shared by all instance methods and, through DeviceInfo.owner, by ChangeDeviceState.
     /// </summary>
     private IntPtr m_deviceInfoSet;
     /// <summary>
     /// Set to true only by the Guid constructor.
     /// </summary>
     private readonly bool m_specificGuid;



     /// <summary>
     /// Lazily yields one ComPortInfo per device whose friendly name ends in "(COMn)"; the handle
     /// must stay open until iteration stops. Devices without a readable instance ID or friendly
     /// name are skipped, and a failed enumeration step other than the end-of-list code moves on to
     /// the next index.
     /// </summary>
     public IEnumerable<ComPortInfo> EnumerateComPorts()
     {
          DeviceInfoData data = new DeviceInfoData();
          for (uint i = 0; ; i++)
          {
               data.Size = Marshal.SizeOf(data);
               if (!SetupDiEnumDeviceInfo(m_deviceInfoSet, i, ref data))
               {
                    if (Marshal.GetLastWin32Error() == 259) // 259 = No more items
                         break;
                    continue;
               }

               // get device ID
               int len = 0;
               // Size-only call: len comes back as the character count needed, which sizes the
               // StringBuilder for the real call.
               SetupDiGetDeviceInstanceId(m_deviceInfoSet, ref data,
                    IntPtr.Zero, 0, out len);
               StringBuilder devID = new StringBuilder(len);
               if (!SetupDiGetDeviceInstanceId(m_deviceInfoSet, ref data,
                    devID, len, out len))
                    continue;

               // get description
               string actualName = GetStringProperty(m_deviceInfoSet, ref data, DeviceProperty.FriendlyName);
               if (actualName == null)
                    continue;

               string name = GetStringProperty(m_deviceInfoSet, ref data, DeviceProperty.DeviceDesc);

               // LastIndexOf takes the last "(COM" group; for "USB Serial Port (COM3)" the text
               // between pos + 4 and the closing parenthesis is "3", so port is 3 and PortName
               // becomes "COM3".
               int pos = actualName.LastIndexOf("(COM");
               if (pos == -1)
                    continue;
               int posEnd = actualName.IndexOf(')', pos);
               int port = 0;
               // A missing ')' or non-numeric text such as "(COMx)" skips the device rather than
               // yielding port 0.
               if (posEnd == -1 || !int.TryParse(actualName.Substring(pos + 4, posEnd - pos - 4), out port))
                    continue;

               // HardwareId here receives the DeviceDesc text, which may be null, and ToString
               // shows it in parentheses after the port name.
               yield return new ComPortInfo
               {
                    HardwareId = name,
                    PortName = "COM" + port.ToString(),
                    InstanceId = devID.ToString(),
               };
          }
     }

     /// <summary>
     /// Two-call read: the first call only reports the byte size needed, the second fills a buffer
     /// of that many characters. Returns null when the second call fails, e.g. when the device
     /// lacks the property.
     /// </summary>
     string GetStringProperty(IntPtr devInfo, ref DeviceInfoData devData, DeviceProperty what)
     {
          uint type, needed;
          SetupDiGetDeviceRegistryProperty(devInfo, ref devData, what,
               out type, null, 0, out needed);
          StringBuilder builder = new StringBuilder((int)needed);
          if (!SetupDiGetDeviceRegistryProperty(devInfo, ref devData, what,
               out type, builder, needed, out needed))
               return null;
          else
               return builder.ToString();
     }


     /// <summary>
     /// Runs a fresh EnumerateDevices pass on every call and returns the first device whose
     /// InstanceId equals the argument exactly (case-sensitive), or null when none matches,
     /// including non-USB IDs that EnumerateDevices filters out.
     /// </summary>
     public DeviceInfo FindDevice(string HWid)
     {
          foreach (var device in EnumerateDevices())
               if (device.InstanceId == HWid)
                    return device;
          return null;
     }

     /// <summary>
     /// Returns the list of driver entries related to the device
     /// </summary>
     public List<DriverInfoData> GetDriverList(string HWid)
     {
          // Unlike FindDevice, a missing device here throws instead of returning null.
          var device = FindDevice(HWid);
          if (device == null)
               throw new Exception("Cannot locate device with ID " + HWid);

          return GetDriverList(device);
     }

     /// <summary>
     /// Builds the driver list for the device, then reads it back entry by entry until the
     /// end-of-list code; the same driver type 2 is used in both calls so the enumeration reads the
     /// list just built. The device must come from this set, since its infoData is only meaningful
     /// with m_deviceInfoSet.
     /// </summary>
     public List<DriverInfoData> GetDriverList(DeviceInfo device)
     {
          var result = new List<DriverInfoData>();
          // infoData is a public field rather than a property so it can be passed by ref here and
          // in InstallDriver.
          if (!SetupDiBuildDriverInfoList(m_deviceInfoSet, ref device.infoData, 2))
               throw new Exception("Cannot build driver list: error " + Marshal.GetLastWin32Error());

          for (int i = 0; ; i++)
          {
               DriverInfoData driverInfo = new DriverInfoData();
               // A fresh struct with Size set on every pass, so no strings carry over from the
               // previous entry.
               driverInfo.Size = Marshal.SizeOf(driverInfo);
               if (!SetupDiEnumDriverInfoW(m_deviceInfoSet, ref device.infoData, 2, i, ref driverInfo))
               {
                    if (Marshal.GetLastWin32Error() == 259) // 259 = No more items
                         break;
               }
               result.Add(driverInfo);
          }
          return result;
     }

     /// <summary>
     /// Order matters: the device is selected in the set first, then the driver for that device,
     /// and only then does InstallSelectedDriver act on the set's current selection. Each failure
     /// throws DriverInstallException straight away so the Win32 error it captures is still the one
     /// from the failed call.
     /// </summary>
     public void InstallDriver(DeviceInfo device, DriverInfoData driverInfo, IntPtr hwndParent)
     {
          if (!SetupDiSetSelectedDevice(m_deviceInfoSet, ref device.infoData))
               throw new DriverInstallException("Cannot select the device for driver installation.");
          if (!SetupDiSetSelectedDriver(m_deviceInfoSet, ref device.infoData, ref driverInfo))
               throw new DriverInstallException("Cannot select the driver for installation.");
          int rebootRequired;
          if (!InstallSelectedDriver(hwndParent, m_deviceInfoSet, IntPtr.Zero, false, out rebootRequired))
               throw new DriverInstallException("Cannot install the selected driver");
     }

     /// <summary>
     /// Result of EnumerateComPorts; ToString gives "COM3 (description)" style text.
     /// </summary>
     public struct ComPortInfo
     {
          public string PortName;
          public string HardwareId;
          public string InstanceId;

          public override string ToString()
          {
               return PortName + " (" + HardwareId + ")";
          }
     }

     /// <summary>
     /// One USB device found by EnumerateDevices, holding a copy of its native record and the set
     /// it came from.
     /// </summary>
     public class DeviceInfo
     {
          public DeviceInfo(DeviceInfoSet owner, DeviceInfoData data, string hardwareId, string instanceId, string description)
          {
               this.owner = owner;
               this.infoData = data;
               this.HardwareId = hardwareId;
               this.InstanceId = instanceId;
               this.Description = description;
          }

          public string HardwareId;
          public string InstanceId;
          public string Description;
          /// <summary>
          /// Kept so ChangeDeviceState can reach the set handle that infoData belongs to.
          /// </summary>
          DeviceInfoSet owner;
          public DeviceInfoData infoData;
          /// <summary>
          /// Registry driver key read by EnumerateDevices; null when the property could not be
          /// read.
          /// </summary>
          public string DriverKey;

          /// <summary>
          /// Sets PropertyChange parameters on the device, then runs the class installer so they
          /// take effect; returns false if either step fails, true only when both succeed.
          /// </summary>
          public bool ChangeDeviceState(ClassInstallState stateChange)
          {
               ClassInstallParams propChange = new ClassInstallParams();
               propChange.Header.Size = Marshal.SizeOf(typeof(ClassInstallHeader));
               propChange.Header.InstallFunction = InstallFunction.PropertyChange;
               propChange.StateChange = (int)stateChange;
               propChange.Scope = 1;
               propChange.HwProfile = 0;

               if (!SetupDiSetClassInstallParams(owner.m_deviceInfoSet, ref infoData, ref propChange,
                    Marshal.SizeOf(propChange)))
                    return false;

               if (!SetupDiCallClassInstaller(18, owner.m_deviceInfoSet, ref infoData))
                    return false;

               return true;
          }
     }


     public IEnumerable<DeviceInfo> EnumerateDevices()
     {
          // One struct reused for every index; yielding copies it into DeviceInfo, so later
          // iterations do not alter devices already returned.
          DeviceInfoData data = new DeviceInfoData();
          for (uint i = 0; ; i++)
          {
               data.Size = Marshal.SizeOf(data);
               if (!SetupDiEnumDeviceInfo(m_deviceInfoSet, i, ref data))
               {
                    if (Marshal.GetLastWin32Error() == 259) // 259 = No more items
                         break;
                    continue;
               }

               // get device ID
               int len = 0;
               SetupDiGetDeviceInstanceId(m_deviceInfoSet, ref data,
                    IntPtr.Zero, 0, out len);
               StringBuilder devID = new StringBuilder(len);
               if (!SetupDiGetDeviceInstanceId(m_deviceInfoSet, ref data,
                    devID, len, out len))
                    continue;

               // Keeps only instance IDs starting with "USB\", compared ignoring case.
               if (!devID.ToString().StartsWith("USB\\", StringComparison.CurrentCultureIgnoreCase))
                    continue;

               // get description
               string name = GetStringProperty(m_deviceInfoSet, ref data, DeviceProperty.DeviceDesc);
               string actualName = GetStringProperty(m_deviceInfoSet, ref data, DeviceProperty.HardwareId);

               // A missing description falls back to "USB device", but a missing hardware ID or a
               // root hub ID drops the device.
               if (name == null)
                    name = "USB device";

               if (actualName == null || actualName.StartsWith("USB\\ROOT_HUB", StringComparison.CurrentCultureIgnoreCase))
                    continue;

               string driver = GetStringProperty(m_deviceInfoSet, ref data, DeviceProperty.Driver);
               yield return new DeviceInfo(this, data, actualName, devID.ToString(), name) { DriverKey = driver };
          }
     }

     /// <summary>
     /// Initializes an new instance of the <see cref="DeviceInfoSet"/> class.
     /// </summary>
     public DeviceInfoSet()
     {
          // no guid specified
          m_deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, // all classes
                   null, // no enumerator
                   IntPtr.Zero, // parent window
                   (uint)(ClassFlags.DIGCF_ALLCLASSES | ClassFlags.DIGCF_PRESENT)); // device present
     }

     /// <summary>
     /// Initializes a new instance of the <see cref="DeviceInfoSet"/> class.
     /// </summary>
     /// <param name="clsid">The class GUID.</param>
     public DeviceInfoSet(Guid clsid)
     {
          // DIGCF_PRESENT alone limits the set to present devices of the given class.
          m_deviceInfoSet = SetupDiGetClassDevs(ref clsid,
                   null, // no enumerator
                   IntPtr.Zero, // parent window
                   (uint)ClassFlags.DIGCF_PRESENT); // device present

          m_specificGuid = true;
     }

     /// <summary>
     /// Returns the last part of the ID of the USB device that the given device belongs to.
     /// </summary>
     /// <param name="ofFullPath">The device instance ID.</param>
     /// <param name="IsUsb">if set to <c>true</c> [is USB].</param>
     /// <returns></returns>
     public static string GetUsbSerial(string ofFullPath, out bool IsUsb)
     {
          string id = ofFullPath;
          // Non-USB IDs are replaced by their parent's ID once, which may be null if the lookup
          // fails.
          if (!id.StartsWith(@"USB\"))
               id = GetParentDeviceId(id);

          if (id != null && id.StartsWith(@"USB\"))
               IsUsb = true;
          else
               IsUsb = false;

          // Climbs past interface entries: "USB\VID_1234&PID_5678&MI_00\6&abc&0&0000" is replaced
          // by its parent, e.g. "USB\VID_1234&PID_5678\ABC123", whose text after the last
          // backslash, "ABC123", is returned.
          while (id != null && id.Contains("&MI_"))
               id = GetParentDeviceId(id);

          String endPart = null;
          int posSlash = id == null ? -1 : id.LastIndexOf('\\');
          // A null ID gives -1 and a backslash at index 0 gives 0, so both leave endPart null.
          if (posSlash > 0)
               endPart = id.Substring(posSlash + 1);

          return endPart;
     }
}

/// <summary>
/// Win32Exception that records the last Win32 error when constructed, so it has to be created right
/// after the failing API call.
/// </summary>
public class DriverInstallException : Win32Exception
{
     private string message;
     public DriverInstallException(string message)
          : base(Marshal.GetLastWin32Error())
     {
          this.message = message;
     }

     public override string Message
     {
          get
          {
               // "Cannot select the device for driver installation." becomes "Cannot select the
               // device for driver installation: " followed by the system text for the captured
               // error.
               return this.message.TrimEnd('.') + ": " + base.Message;
          }
     }
}
