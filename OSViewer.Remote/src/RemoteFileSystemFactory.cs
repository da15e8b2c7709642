using System.Net.Http;
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;
using OSViewer.Remote.Dlna;
using OSViewer.Remote.Ftp;
using OSViewer.Remote.Local;
using OSViewer.Remote.Sftp;
using OSViewer.Remote.Smb;
using OSViewer.Remote.WebDav;

namespace OSViewer.Remote;

/// <summary>
/// Makes the driver for a source's protocol. Creating connects nothing: each driver connects on
/// first use, since Create runs under the provider's lock.
/// </summary>
public sealed class RemoteFileSystemFactory : IFileSystemFactory, IDisposable
{
    private readonly Action<Source, string> _onHostKey;
    private readonly Action<Source, string> _onCertificateSeen;
    private readonly Func<LocalFolderLabels> _labels;
    /// <summary>Shared by DLNA browsing and discovery; owned here and disposed with the factory.</summary>
    private readonly HttpClient _dlnaHttp = new();

    public RemoteFileSystemFactory(Action<Source, string> onHostKey, Action<Source, string> onCertificateSeen,
        Func<LocalFolderLabels> labels)
    {
        _onHostKey = onHostKey;
        _onCertificateSeen = onCertificateSeen;
        _labels = labels;
        Discovery = new DlnaDiscovery(_dlnaHttp);
    }

    public IDlnaDiscovery Discovery { get; }

    public IFileSystem Create(Source source) => source.Type switch
    {
        SourceType.Local => new LocalFileSystem(source.Path, _labels),
        SourceType.Smb => new SmbFileSystem(source),
        SourceType.Sftp => new SftpFileSystem(source, _onHostKey),
        SourceType.Ftp => new FtpFileSystem(source),
        SourceType.WebDav => new WebDavFileSystem(source, _onCertificateSeen),
        SourceType.Dlna => new DlnaFileSystem(source, _dlnaHttp),
        _ => throw new SourceException(FailureReason.Unsupported, $"No driver for {source.Type}"),
    };

    public void Dispose() => _dlnaHttp.Dispose();
}
