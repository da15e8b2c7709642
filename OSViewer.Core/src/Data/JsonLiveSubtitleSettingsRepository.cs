using System.Collections.Immutable;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

/// <summary>
/// 실시간 자막 설정의 JSON 구현. AI API 키는 자격 증명과 같은 Cipher로 암호화해 저장하고,
/// 메모리에는 복호한 사본을 둔다.
/// </summary>
public sealed class JsonLiveSubtitleSettingsRepository : JsonStore<LiveSubtitleSettings>, ILiveSubtitleSettingsRepository
{
    private readonly ICredentialCipher _cipher;

    /// <summary>
    /// Holds the decrypted copy that Settings returns. The base store's Value keeps the encrypted
    /// form.
    /// </summary>
    private volatile LiveSubtitleSettings _decrypted;

    public JsonLiveSubtitleSettingsRepository(string path, ICredentialCipher cipher,
        System.Action<System.Exception>? onWriteError = null)
        : base(path, new LiveSubtitleSettings(), onWriteError)
    {
        _cipher = cipher;
        _decrypted = Decrypt(Value);
    }

    public LiveSubtitleSettings Settings => _decrypted;

    public void Update(System.Func<LiveSubtitleSettings, LiveSubtitleSettings> transform)
        => Apply(stored =>
        {
            // The transform receives the decrypted copy, so callers never handle ciphertext.
            var updated = transform(_decrypted);
            if (updated == _decrypted) return stored; // 그대로면 다시 쓰지 않는다
            // Empty keys stay in this in-memory copy but are dropped from what is written, so they
            // are gone after the next load.
            _decrypted = updated;
            return Encrypt(updated);
        });

    // 빈 키는 쓰지 않는다.
    private LiveSubtitleSettings Encrypt(LiveSubtitleSettings s)
        => s with { ApiKeys = s.ApiKeys.Where(kv => kv.Value.Length > 0)
            .ToImmutableDictionary(k => k.Key, k => _cipher.Encrypt(k.Value)) };

    /// <summary>
    /// Runs only at construction and decrypts every stored key through the cipher.
    /// </summary>
    private LiveSubtitleSettings Decrypt(LiveSubtitleSettings s)
        => s with { ApiKeys = s.ApiKeys.ToImmutableDictionary(k => k.Key, k => _cipher.Decrypt(k.Value)) };
}
