// Stand-in for the engine's data-feed items and UI button, and for the settings add-on that shows
// a plug-in's settings pages. Showing an item runs its setups, as the add-on's screen does.
using BepInEx.Configuration;
using BepisModSettings.ConfigAttributes;
using FrooxEngine;
using FrooxEngine.UIX;

namespace FrooxEngine
{
    public interface IButton { }

    public class ButtonEventData { }

    public abstract class DataFeedItem
    {
        public string ItemKey { get; private set; } = "";
        public string Label { get; private set; } = "";

        public void InitBase(string itemKey, IReadOnlyList<string> path, IReadOnlyList<string> groupingKeys, string label)
        {
            ItemKey = itemKey;
            Label = label;
        }

        // Runs the item's setups, as when it is shown.
        public abstract void Show();
    }

    public class DataFeedIndicator<T> : DataFeedItem
    {
        Action<IField<T>>? setupValue;

        public Sync<T> Value { get; } = new();

        public void InitSetupValue(Action<IField<T>> setup) => setupValue = setup;

        public override void Show() => setupValue?.Invoke(Value);
    }

    public class DataFeedAction : DataFeedItem
    {
        Action<IField<bool>>? setupEnabled;
        Action<Component>? setupAction;

        public Button Button { get; private set; } = null!;

        public void InitEnabled(Action<IField<bool>> setup) => setupEnabled = setup;

        public void InitAction(Action<Component> setup) => setupAction = setup;

        public override void Show()
        {
            Button = new Slot(Userspace.UserspaceWorld) { Name = ItemKey }.AttachComponent<Button>();
            setupEnabled?.Invoke(Button.Enabled);
            setupAction?.Invoke(Button);
        }
    }
}

namespace FrooxEngine.UIX
{
    public class Button : Component, IButton
    {
        public Sync<bool> Enabled { get; } = new() { Value = true };

        public event Action<IButton, ButtonEventData>? LocalPressed;

        public void Press()
        {
            if (Enabled.Value)
                LocalPressed?.Invoke(this, new ButtonEventData());
        }
    }
}

namespace BepisModSettings
{
    public static class PluginMetadata { public const string GUID = "BepisModSettings"; }

    // The settings add-on's part: lists a setting's page and shows each item; a plain setting has none.
    public static class SettingsPage
    {
        public static async Task<List<DataFeedItem>> Show(ConfigEntryBase entry)
        {
            List<DataFeedItem> items = [];
            foreach (CustomDataFeed feed in entry.Description.Tags.OfType<CustomDataFeed>())
                await foreach (DataFeedItem item in feed.DataFeedMethod([entry.Section, entry.Key], []))
                {
                    item.Show();
                    items.Add(item);
                }
            return items;
        }
    }
}

namespace BepisModSettings.ConfigAttributes
{
    public record CustomDataFeed(Func<IReadOnlyList<string>, IReadOnlyList<string>, IAsyncEnumerable<DataFeedItem>> DataFeedMethod);
}
