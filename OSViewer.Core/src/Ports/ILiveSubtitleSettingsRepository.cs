/*
 * Exposes the live subtitle settings and changes them through a transform from the current value
 * to the new one.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface ILiveSubtitleSettingsRepository
{
    LiveSubtitleSettings Settings { get; }
    void Update(Func<LiveSubtitleSettings, LiveSubtitleSettings> transform);
}
