/*
 * Routes raw key events from several keyboard devices to one scan buffer per device name, created
 * on first use, so keystrokes from different scanners never mix. Shift state is tracked per device
 * from that device's own down and up events, and printable keys are mapped to characters. Tab or
 * Enter submits the buffer and returns the finished code together with the device and the time.
 */
namespace ObriVan.Core.Services;

/// <summary>某个扫码设备提交的完整条码。</summary>
public sealed record DeviceScan(string Device, string Code, DateTimeOffset At);

/// <summary>多扫码枪路由：按设备名隔离键盘扫码缓冲。</summary>
public sealed class MultiScannerRouter
{
    private const int VkTab = 0x09;
    private const int VkReturn = 0x0D;
    private const int VkShift = 0x10;
    private const int VkLeftShift = 0xA0;
    private const int VkRightShift = 0xA1;
    private readonly TimeSpan _maximumCharacterGap;
    private readonly int _minimumLength;
    private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.OrdinalIgnoreCase);

    public MultiScannerRouter(TimeSpan? maximumCharacterGap = null, int minimumLength = 3)
    {
        _maximumCharacterGap = maximumCharacterGap ?? TimeSpan.FromMilliseconds(120);
        _minimumLength = minimumLength;
    }

    public DeviceScan? Key(string device, int virtualKey, bool down, DateTimeOffset at)
    {
        // Device names are compared case-insensitively, so "HID1" and "hid1" share one buffer and
        // one shift state.
        if (!_devices.TryGetValue(device, out var state)) _devices[device] = state = new DeviceState(new KeyboardScannerBuffer(_maximumCharacterGap, _minimumLength));
        if (virtualKey is VkShift or >= VkLeftShift and <= VkRightShift)
        { state.Shift = down; return null; }
        // Apart from shift, key releases are ignored.
        if (!down) return null;
        if (virtualKey is VkTab or VkReturn)
        {
            var code = state.Buffer.Submit(at);
            return code is null ? null : new DeviceScan(device, code, at);
        }
        if (ToCharacter(virtualKey, state.Shift) is { } character) state.Buffer.Append(character, at);
        return null;
    }

    public static char? ToCharacter(int virtualKey, bool shift)
    {
        // Letters are lowercase unless shift is held: 0x41 with no shift gives 0x61, 'a'. Caps
        // Lock is not taken into account.
        if (virtualKey is >= 0x41 and <= 0x5A) return (char)(shift ? virtualKey : virtualKey + 32);
        // Shifted digits follow the US layout: shift with 0x32 picks index 2, '@'.
        if (virtualKey is >= 0x30 and <= 0x39) return (char)(shift ? ")!@#$%^&*("[virtualKey - 0x30] : virtualKey);
        // Numeric keypad digits ignore shift.
        if (virtualKey is >= 0x60 and <= 0x69) return (char)('0' + virtualKey - 0x60);
        // Unmapped keys return null, and the caller then appends nothing.
        return virtualKey switch
        {
            0x20 => ' ',
            0x6A => '*',
            0x6B => '+',
            0x6D => '-',
            0x6E => '.',
            0x6F => '/',
            0xBA => shift ? ':' : ';',
            0xBB => shift ? '+' : '=',
            0xBC => shift ? '<' : ',',
            0xBD => shift ? '_' : '-',
            0xBE => shift ? '>' : '.',
            0xBF => shift ? '?' : '/',
            0xC0 => shift ? '~' : '`',
            0xDB => shift ? '{' : '[',
            0xDC => shift ? '|' : '\\',
            0xDD => shift ? '}' : ']',
            0xDE => shift ? '"' : '\'',
            _ => null,
        };
    }

    private sealed class DeviceState(KeyboardScannerBuffer buffer)
    {
        public KeyboardScannerBuffer Buffer { get; } = buffer;
        public bool Shift { get; set; }
    }
}
