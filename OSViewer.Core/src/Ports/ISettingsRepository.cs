/*
 * Holds the app settings, replaced through a transform function, and Changed hands listeners an
 * AppSettings value.
 */
using OSViewer.Core.Domain;

namespace OSViewer.Core.Ports;

public interface ISettingsRepository
{
    AppSettings Settings { get; }
    event Action<AppSettings>? Changed;
    void Update(Func<AppSettings, AppSettings> transform);
}
