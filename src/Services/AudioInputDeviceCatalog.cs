using NAudio.Wave;

namespace Goaheadinator.Services;

public static class AudioInputDeviceCatalog
{
    /// <summary>
    /// Product names in device-number order, so index i names WaveInEvent device i.
    /// </summary>
    public static IReadOnlyList<string> GetInputDevices()
    {
        return Enumerable.Range(0, WaveInEvent.DeviceCount)
            .Select(device => WaveInEvent.GetCapabilities(device).ProductName)
            .ToArray();
    }
}
