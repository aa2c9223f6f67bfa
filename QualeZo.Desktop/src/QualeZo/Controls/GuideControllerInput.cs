/*
 * Turns up to four controllers' buttons and left stick into menu actions: "up", "down", "left",
 * "right", "accept" and "back". The caller polls at its own pace. Each poll reads every slot
 * through a read delegate, which defaults to XInput. Per-slot Pad state is kept between polls to
 * detect new presses and timed repeats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QualeZo.Controls;

internal sealed class GuideControllerInput
{
    private readonly Func<uint, ushort?> _read;
    /// <summary>
    /// Per-slot state, keyed by slot index; a slot's entry is dropped whenever its read returns
    /// null.
    /// </summary>
    private readonly Dictionary<uint, Pad> _pads = new();

    public GuideControllerInput(Func<uint, ushort?>? read = null) => _read = read ?? NativeRead;

    public void Reset() => _pads.Clear();

    public IReadOnlyList<string> Poll(long? now = null)
    {
        var actions = new List<string>();
        // Timestamp in milliseconds, so the 350 and 150 thresholds below are milliseconds.
        var time = now ?? Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        for (uint id = 0; id < 4; id++)
        {
            ushort? observed = _read(id);
            if (observed is null)
            {
                _pads.Remove(id);
                continue;
            }
            // Only the four direction bits and the two action bits survive; any other button is
            // ignored.
            var pad = (ushort)(observed.Value & 0x300F);
            if (!_pads.TryGetValue(id, out var state)) _pads[id] = state = new Pad();
            // A slot emits nothing until it is seen with none of the masked bits set, so input
            // already held at connect or Reset is not reported.
            if (!state.Armed)
            {
                if (pad == 0) state.Armed = true;
                state.Previous = pad;
                continue;
            }
            var changed = pad != state.Previous;
            if (changed) state.HeldSince = state.LastRepeat = time;
            // Holding up from t=0 emits at t=0, then again at 350, 500, 650 and so on.
            var repeat = time - state.HeldSince >= 350 && time - state.LastRepeat >= 150;
            // At most one action per slot per poll. A fresh accept or back outranks a direction,
            // and up outranks down, left and right.
            if ((pad & 0x1000) != 0 && (state.Previous & 0x1000) == 0) actions.Add("accept");
            else if ((pad & 0x2000) != 0 && (state.Previous & 0x2000) == 0) actions.Add("back");
            else if (changed || repeat)
            {
                var action = (pad & 1) != 0 ? "up" : (pad & 2) != 0 ? "down" : (pad & 4) != 0 ? "left" : (pad & 8) != 0 ? "right" : null;
                if (action is not null)
                {
                    actions.Add(action);
                    state.LastRepeat = time;
                }
            }
            state.Previous = pad;
        }
        return actions;
    }

    private static ushort? NativeRead(uint id)
    {
        if (!OperatingSystem.IsWindows() || GetState(id, out var native) != 0) return null;
        var buttons = native.Pad.Buttons;
        // Stick deflection beyond ±16000 is merged in as the matching direction bit.
        if (native.Pad.LY > 16000) buttons |= 0x0001;
        if (native.Pad.LY < -16000) buttons |= 0x0002;
        if (native.Pad.LX < -16000) buttons |= 0x0004;
        if (native.Pad.LX > 16000) buttons |= 0x0008;
        return buttons;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint GetState(uint user, out State state);

    private struct State
    {
        public uint Packet;
        public Gamepad Pad;
    }

    private struct Gamepad
    {
        public ushort Buttons;
        public byte LT;
        public byte RT;
        public short LX;
        public short LY;
        public short RX;
        public short RY;
    }

    private sealed class Pad
    {
        public bool Armed;
        public ushort Previous;
        public long HeldSince;
        public long LastRepeat;
    }
}
