using Teltaren.Core.Adware;

namespace Teltaren.Core.Browser;

// PLACEHOLDER: filled under issue "Browser notifications".
public sealed class BrowserNotificationCleaner(IEnumerable<string> userProfiles, TeltarenOptions options,
    Func<string, bool> isRunning, IRegistryReader registry, IRegistryWriter writer)
{
    public IReadOnlyList<NotificationSite> Scan() => throw new NotImplementedException();
    public BlockResult Block(IEnumerable<string> ids) => throw new NotImplementedException();
    public IReadOnlyList<NotificationFix> List() => throw new NotImplementedException();
    public NotificationFix Undo(Guid id) => throw new NotImplementedException();
}
