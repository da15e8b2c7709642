/*
 * Exposes app settings held by JsonStore: Update runs the transform through Apply, which persists
 * a changed snapshot, then raises Changed unless a later update already did.
 */
using OSViewer.Core.Domain;
using OSViewer.Core.Ports;

namespace OSViewer.Core.Data;

public sealed class JsonSettingsRepository : JsonStore<AppSettings>, ISettingsRepository
{
    public JsonSettingsRepository(string path, Action<Exception>? onWriteError = null)
        : base(path, new AppSettings(), onWriteError) { }

    public AppSettings Settings => Value;

    public event Action<AppSettings>? Changed;

    public void Update(Func<AppSettings, AppSettings> transform) => Notify(Apply(transform), Changed);
}
