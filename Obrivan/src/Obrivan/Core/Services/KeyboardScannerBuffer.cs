/*
 * Collects characters that arrive in quick succession and returns a trimmed code on submit. A
 * pause longer than the allowed gap, whether between two characters or before submit, throws away
 * the partial input, so slow human typing never yields a code. Call Append for each printable key
 * and Submit when the terminating key arrives.
 */
using System.Text;

namespace ObriVan.Core.Services;

/// <summary>区分连续扫码枪击键和人工输入，只返回完整条码。</summary>
public sealed class KeyboardScannerBuffer
{
    readonly StringBuilder _buffer = new();
    readonly TimeSpan _maximumCharacterGap;
    readonly int _minimumLength;
    DateTimeOffset? _lastCharacterAt;

    public KeyboardScannerBuffer(TimeSpan? maximumCharacterGap = null, int minimumLength = 3)
    {
        _maximumCharacterGap = maximumCharacterGap ?? TimeSpan.FromMilliseconds(120);
        _minimumLength = minimumLength;
    }

    /// <summary>累计一个非控制字符；若间隔过长先丢弃旧内容。</summary>
    public void Append(char value, DateTimeOffset receivedAt)
    {
        if (char.IsControl(value))
        {
            return; // 回车等控制键由提交动作处理。
        }

        if (_lastCharacterAt is { } previous && receivedAt - previous > _maximumCharacterGap)
        {
            Reset();
        }

        _buffer.Append(value);
        _lastCharacterAt = receivedAt;
    }

    /// <summary>提交完整条码；如果停顿过久则视为人工编辑并丢弃。</summary>
    public string? Submit(DateTimeOffset receivedAt)
    {
        if (_lastCharacterAt is { } previous && receivedAt - previous > _maximumCharacterGap)
        {
            Reset();
            return null;
        }

        var value = _buffer.ToString().Trim();
        Reset();
        // Reset has already cleared the buffer, so a rejected code is gone too; with the default
        // minimum of 3, a trimmed "ab" returns null.
        return value.Length >= _minimumLength ? value : null;
    }
    /// <summary>手动放弃当前缓冲。</summary>
    public void Reset()
    {
        _buffer.Clear();
        _lastCharacterAt = null;
    }
}
