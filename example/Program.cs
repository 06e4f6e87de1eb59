// The host's part: starts the stand-in engine on its permanent folder, loads the plug-in as the
// loader does, then takes a user's commands from standard input, one a line.
using BepInEx.Configuration;
using BepisModSettings;
using BepisResoniteWrapper;
using Elements.Core;
using FrooxEngine;
using LocalStuff;
using SkyFrost.Base;

const string Commands = "commands: settings | set KEY VALUE | press ITEM | open PATH | add NAME | autosave | favorite KIND NAME | spawn KIND";

new Engine(Path.GetFullPath(args.Length > 0 ? args[0] : "Data"));
Plugin plugin = new();
// Load binds the settings first, and then OnEngineReady runs whatever the plug-in hooked onto it,
// which is the order the loader uses.
plugin.Load();
ResoniteHooks.OnEngineReady?.Invoke();

World userspace = Userspace.UserspaceWorld;
Workspace? workspace = null;
// Holds the items from the last settings display. press looks its key up here, so a button can be
// pressed only after settings has listed it.
List<DataFeedItem> shown = [];

while (Console.ReadLine() is string line)
{
    // The line splits into the command and the rest, and the rest splits again into two words. For
    // "set BlockWorkspaceSave false", pair is ["BlockWorkspaceSave", "false"].
    string[] parts = line.Trim().Split(' ', 2);
    string arg = parts.Length > 1 ? parts[1].Trim() : "";
    string[] pair = arg.Split(' ', 2);
    try
    {
        switch (parts[0])
        {
            case "settings" when arg == "":
                await ShowSettings();
                break;
            case "set" when pair.Length == 2:
                ConfigEntryBase entry = plugin.Config.Entries.Single(e => e.Key == pair[0]);
                // The text is converted to the type of the current value, so "false" becomes a
                // bool. Text that does not convert throws FormatException, which the catch below
                // handles.
                entry.BoxedValue = Convert.ChangeType(pair[1], entry.BoxedValue!.GetType());
                Console.WriteLine($"{entry.Key} = {entry.BoxedValue}");
                break;
            case "press" when arg != "":
                shown.OfType<DataFeedAction>().Single(a => a.ItemKey == arg).Button.Press();
                await ShowSettings();
                break;
            case "open" when arg != "":
                // Only one workspace is made per run, and it belongs to the local user; later open
                // commands just change its path.
                if (workspace == null)
                {
                    workspace = userspace.RootSlot.AddSlot("Workspace").AttachComponent<Workspace>();
                    workspace.User.Target = workspace.LocalUser;
                }
                workspace.WorkspacePath.Value = arg;
                Console.WriteLine($"{arg} holds: {string.Join(", ", workspace.Slot.Children.Select(c => c.Name))}");
                break;
            // add and autosave need a workspace from open; without one they fall through to the
            // help line.
            case "add" when arg != "" && workspace != null:
                workspace.Slot.AddSlot(arg);
                break;
            case "autosave" when arg == "" && workspace != null:
                await workspace.SaveChanges();
                Console.WriteLine($"the cloud holds: {string.Join(", ", workspace.Cloud.Workspaces.Keys)}");
                break;
            case "favorite" when pair.Length == 2:
                Slot item = new(userspace) { Name = pair[1] };
                item.AttachComponent<EntityInterface>();
                // The kind is parsed ignoring case, and an unknown kind throws ArgumentException.
                Engine.Current.Cloud.Profile.SetFavorite(Enum.Parse<FavoriteEntity>(pair[0], true), item);
                break;
            case "spawn" when arg != "":
                Slot slot = userspace.RootSlot.AddSlot("Spawned");
                slot.LocalPosition = new float3(0, 1, 1);
                EntityInterface spawned = await EntityHelper.SpawnEntity(slot, Enum.Parse<FavoriteEntity>(arg, true), s => s.AttachComponent<EntityInterface>());
                Console.WriteLine($"spawned '{spawned.Slot.Name}' at {spawned.Slot.LocalPosition}, instance: {spawned.IsInstance}");
                break;
            default:
                Console.WriteLine(Commands);
                break;
        }
    }
    catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException)
    {
        // Only the exceptions that a mistyped command raises end up here; any other exception ends
        // the loop.
        Console.WriteLine(Commands);
    }
}

async Task ShowSettings()
{
    // Cleared on every display so that press never acts on items from an older page.
    shown = [];
    foreach (ConfigEntryBase entry in plugin.Config.Entries)
    {
        // An entry with no tags is printed as a plain value, and a tagged entry gets a page of
        // items from SettingsPage.
        if (entry.Description.Tags.Length == 0)
        {
            Console.WriteLine($"{entry.Key} = {entry.BoxedValue}");
            continue;
        }
        Console.WriteLine($"[{entry.Key}]");
        foreach (DataFeedItem item in await SettingsPage.Show(entry))
        {
            Console.WriteLine(item is DataFeedAction action
                ? $"  button '{action.Label}' {(action.Button.Enabled.Value ? "enabled" : "disabled")}: press {action.ItemKey}"
                : $"  {item.Label}: {((DataFeedIndicator<string>)item).Value.Value}");
            shown.Add(item);
        }
    }
}
