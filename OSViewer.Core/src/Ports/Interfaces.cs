using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

/// <summary>
/// 자격 증명과 API 키를 저장할 때 쓰는 암호화. 플랫폼마다 구현한다.
/// </summary>
public interface ICredentialCipher
{
    string Encrypt(string plain);

    /// <summary>
    /// Takes what Encrypt returned. The subtitle settings repository decrypts every stored API key
    /// through this at load.
    /// </summary>
    string Decrypt(string stored);
}

/// <summary>
/// 네트워크의 DLNA 서버를 찾는다. 찾아낸 서버는 저장되지 않는다.
/// </summary>
public interface IDlnaDiscovery
{
    /// <summary>
    /// An empty list means no servers were found. SourceDirectory also treats a thrown error that
    /// way.
    /// </summary>
    Task<IReadOnlyList<Source>> DiscoverAsync(CancellationToken ct = default);
}

/// <summary>
/// 연결 설정으로 파일 시스템을 만든다.
/// </summary>
public interface IFileSystemFactory
{
    IFileSystem Create(Source source);
}
