using System;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Reflection;
using System.Linq;

public class MachineFingerprint
{
    private readonly byte[] machineHash;
    private readonly byte[] userHash;

    public MachineFingerprint(Action<string> logger = null)
    {
        byte[] salt = Encoding.ASCII.GetBytes("{E01D58A6-A400-4C26-9D21-555DB98FCB19}");
        SHA256 hasher = SHA256.Create();

        if (PlatformInfo.CurrentPlatform == ReviewStage.WindowsStyle)
        {
            string machineGuidString = (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography").GetValue("MachineGuid") as string);

            if (machineGuidString == null)
            {
                var meth = typeof(RegistryKey).GetMethod("OpenBaseKey", BindingFlags.Public | BindingFlags.Static);
                var parmType = meth.GetParameters()[1].ParameterType;
                machineGuidString = (meth.Invoke(null, new object[] { RegistryHive.LocalMachine, Enum.Parse(parmType, "Registry64") }) as RegistryKey).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography").GetValue("MachineGuid") as string;
            }

            Guid machineGuid;

            machineGuid = new Guid();
            try { machineGuid = new Guid(machineGuidString); } catch { }
            machineHash = hasher.ComputeHash(salt.Concat(machineGuid.ToByteArray()).ToArray());
            SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
            byte[] sidBytes = new byte[user.BinaryLength];
            user.GetBinaryForm(sidBytes, 0);
            userHash = hasher.ComputeHash(salt.Concat(sidBytes).ToArray());
        }
    }

    private uint FirstMultiplier => 3753953340;

    private uint SecondMultiplier => 1488435742;

    public static ulong SwapBytes64(ulong value)
    {
        return ((value & 0xFF) << 56) | ((value & 0xFF00) << 40) | ((value & 0xFF0000) << 24) | ((value & 0xFF000000u) << 8) | ((value & 0xFF00000000ul) >> 8) | ((value & 0xFF0000000000ul) >> 24) | ((value & 0xFF000000000000ul) >> 40) | ((value & 0xFF00000000000000ul) >> 56);
    }

    ulong AddWithCarry(ulong left, ulong right, ref ulong high)
    {
        ulong sum = left + right;
        if ((long)left < 0 || (long)right < 0)
        {
            if ((long)sum >= 0)
            {
                high += 1;
            }
        }
        return sum;
    }

    public byte[] DeriveKey()
    {
        ulong machinePart = BitConverter.ToUInt64(machineHash, 0) ^ 3743457596u;
        machinePart = SwapBytes64(machinePart);
        ulong userPart = SwapBytes64(BitConverter.ToUInt64(userHash, 2)) & 9223372036854775807;

        ulong low;
        ulong high = 0;
        ulong lowProduct = (ulong)(uint)machinePart * ~FirstMultiplier;
        ulong crossProduct = AddWithCarry((ulong)(uint)machinePart * ~SecondMultiplier, (machinePart >> 32) * ~FirstMultiplier, ref high);
        high = high << 32;
        high += (machinePart >> 32) * ~SecondMultiplier;
        low = AddWithCarry(lowProduct, crossProduct << 32, ref high);
        high += crossProduct >> 32;
        low = AddWithCarry(low, userPart, ref high);
        ulong mask = low & 0xFF;
        for (int i = 0; i < 8; i++)
            mask |= (mask << 8);
        high ^= mask;
        low ^= mask;
        low ^= mask & 0xFF;
        byte[] key = new byte[16];
        BitConverter.GetBytes(SwapBytes64(high)).CopyTo(key, 0);
        BitConverter.GetBytes(SwapBytes64(low)).CopyTo(key, 8);
        return key;
    }
}
