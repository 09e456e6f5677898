using BepInEx.Configuration;
using UI = UnityEngine.UI;

namespace ValheimLocalCoop
{
    // Maps device slots to real physical devices, active slot indexes DeviceMap.Slot: 0 = P1, 1 = P2.


    // Maps DeviceMap.Slot[] to real physical devices. The pad list is the enumerated one (Pads), identity
    // stays the deviceId. Defaults come from the P1 Device setting: Keyboard & Mouse = P1 KBM, P2 the
    // configured pad; otherwise both players get their configured pads, and a P2 pad identical to P1's
    // falls back to KBM.
    internal static class DeviceMap
    {
        /// <summary>
        /// Index 0 is P1 and index 1 is P2. Dev is a struct, so each assignment stores a copy.
        /// </summary>
        public static readonly Dev[] Slot = new Dev[2];

        public static Dev Kbm() { return new Dev { Kbm = true, Name = "Keyboard & Mouse" }; }
        public static Dev Pad(int deviceId, string name) { return new Dev { Id = deviceId, Name = name }; }
        public static Dev NoDevice() { return new Dev { None = true, Name = "(no device)" }; }

        /// <summary>
        /// An out-of-range slot counts as not KBM.
        /// </summary>
        public static bool IsKbm(int s) { return s >= 0 && s < 2 && Slot[s].Kbm; }

        // Pad whose deviceId matches the slot, -1 when none (KBM, no device, or unplugged).
        public static int PadIndex(int s)
        {
            if (s < 0 || s > 1 || Slot[s].Kbm || Slot[s].None) return -1;
            return Pads.IndexOfDevice(Slot[s].Id);
        }

        /// <summary>
        /// "?" for an out-of-range slot, or for a default Dev whose Name was never set.
        /// </summary>
        public static string Label(int s) { return s >= 0 && s < 2 && Slot[s].Name != null ? Slot[s].Name : "?"; }

        // Default pad by persisted enumeration index (Pad1Index/Pad2Index), resolved against the current
        // enumeration; no pads → explicit "No device".
        private static Dev PadAt(int cfgIdx)
        {
            // Checked before Resolve, so an empty pad list never asks for an index.
            if (Pads.Count == 0) return NoDevice();
            int i = Pads.Resolve(cfgIdx);
            return Pad(Pads.DeviceIdAt(i), Pads.NameAt(i));
        }

        public static void ApplyDefaults()
        {
            if (SplitScreenPlugin.Player1Device.Value == P1Device.KeyboardMouse)
            {
                Slot[0] = Kbm();
                Dev p2 = PadAt(SplitScreenPlugin.Pad2Index.Value);
                Slot[1] = p2.None ? NoDevice() : p2;
            }
            else
            {
                Slot[0] = PadAt(SplitScreenPlugin.Pad1Index.Value);
                Dev p2 = PadAt(SplitScreenPlugin.Pad2Index.Value);
                // Ids are compared only when both are real pads. A None or default Dev also has Id
                // 0, which could otherwise look equal to pad 0.
                bool dup = !p2.None && !Slot[0].None && p2.Id == Slot[0].Id;
                Slot[1] = dup ? Kbm() : (p2.None ? NoDevice() : p2);
            }
        }
    }
}
