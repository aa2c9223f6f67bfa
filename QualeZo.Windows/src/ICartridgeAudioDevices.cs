/*
 * Contract for reading an audio device snapshot and setting the default device by id.
 */
using Avalonia.Threading;
using System.Collections.Concurrent;

namespace QualeZo.Windows;

public interface ICartridgeAudioDevices
{
    CartridgeAudioSnapshot Read();
    void SetDefault(string id);
}
