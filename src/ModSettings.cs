/*
 * Builds two data feeds for a settings UI: one for favorite entity kinds and one for the
 * workspaces loaded in userspace, each yielding a status label followed by a save button per
 * entry. The status depends on whether a file exists at the path Plugin returns for that entry.
 * The label and enabled fields are captured from the items' setup callbacks, so the press handlers
 * can show Saving, disable the button, call the matching Plugin save method, and restore Saved and
 * enabled in the completion callback.
 */
using FrooxEngine;
using SkyFrost.Base;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Elements.Core;
using BepisModSettings;

namespace LocalStuff
{
    public static class ModSettings
    {
        private enum SaveState
        {
            NotSaved,
            Saved,
            Saving,
            NotSavable,
        }
        
        /// <summary>
        /// Wraps a colored status phrase in a right-aligned rich text string; a value outside the
        /// four states throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetStatusText(SaveState state)
        {        
            string alpha;

            switch (state)
            {
                case SaveState.NotSaved:
                    alpha = "<alpha=hero.red>Not saved.";
                    break;
                case SaveState.Saved:
                    alpha = "<alpha=hero.green>Saved!";
                    break;
                case SaveState.Saving:
                    alpha = "<alpha=hero.orange>Saving...";
                    break;
                case SaveState.NotSavable:
                    alpha = "<alpha=hero.yellow>Not favorited.";
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(state), state, null);
            }
            
            return "<align=right>" + alpha + "</align></alpha>";
        }

        /// <summary>
        /// Yields a label then a button for each FavoriteEntity value except User, CloudVariable
        /// and CloudVariableDefinition, keyed by the enum name plus "_Label" or "_Button".
        /// </summary>
        public static async IAsyncEnumerable<DataFeedItem> EnumerateEntityInterfaceDataFeed(IReadOnlyList<string> path, IReadOnlyList<string> groupingKeys)
        {
            foreach (FavoriteEntity entity in System.Enum.GetValues<FavoriteEntity>())
            {
                if (entity == FavoriteEntity.User || entity == FavoriteEntity.CloudVariable  || entity == FavoriteEntity.CloudVariableDefinition) continue;
                
                string entityString = entity.ToString();
                string filePath = Plugin.GetEntityFilePath(entity);

                // A local file means Saved; without one, a null current cloud favorite gives
                // NotSavable, otherwise NotSaved.
                SaveState status = SaveState.Saved;

                if (!File.Exists(filePath))
                {
                    status = Engine.Current.Cloud.Profile.GetCurrentFavorite(entity) == null ? SaveState.NotSavable : SaveState.NotSaved;
                }

                string txt = GetStatusText(status);

                // Set only when the feed runs the setup callback; the press handler below reads
                // it, so setup must run before any press.
                IField<string> label = null;
                DataFeedIndicator<string> labelItem = new DataFeedIndicator<string>();
                labelItem.InitBase(entityString + "_Label", path, groupingKeys, entityString);
                labelItem.InitSetupValue(field =>
                {
                    field.Value = txt;
                    label = field;
                });
                yield return labelItem;

                IField<bool> enabled = null;
                DataFeedAction button = new DataFeedAction();
                button.InitBase(entityString + "_Button", path, groupingKeys, $"Save '{entityString}'");
                button.InitEnabled(field =>
                {
                    // The button starts disabled only for NotSavable entities, which have no
                    // current favorite to save.
                    field.Value = status != SaveState.NotSavable;
                    enabled = field;
                });
                button.InitAction(
                    handler =>
                    {
                        // The handler is attached to the Button component on the slot the feed
                        // builds for this action.
                        handler.Slot.GetComponent<FrooxEngine.UIX.Button>().LocalPressed +=
                            delegate (IButton _, ButtonEventData _)
                            {
                                label.Value = GetStatusText(SaveState.Saving);
                                enabled.Value = false;

                                // OnSaved is passed as the completion callback and sets the label
                                // to Saved and re-enables the button.
                                Plugin.SaveFavoriteEntityLocally(entity, OnSaved);

                                void OnSaved()
                                {
                                    label.Value = GetStatusText(SaveState.Saved);
                                    enabled.Value = true;
                                }
                            };
                    });
                yield return button;
            }
        }

        public static async IAsyncEnumerable<DataFeedItem> EnumerateWorkspaceDataFeed(IReadOnlyList<string> path, IReadOnlyList<string> groupingKeys)
        {
            // Collects every Workspace component under the userspace root slot; each one's
            // WorkspacePath value is used as both its name and its item key prefix.
            List<Workspace> loadedWorkspaces =
                Userspace.UserspaceWorld.RootSlot.GetComponentsInChildren<Workspace>(
                    null, false, false, null);

            foreach (Workspace space in loadedWorkspaces)
            {
                string name = space.WorkspacePath.Value;
                // Unlike entities, a workspace's initial status is only Saved or NotSaved, decided
                // by whether its file exists.
                string txt = GetStatusText(File.Exists(Plugin.GetWorkspaceFilePath(space.WorkspacePath.Value)) ? SaveState.Saved : SaveState.NotSaved);

                IField<string> label = null;
                DataFeedIndicator<string> labelItem = new DataFeedIndicator<string>();
                labelItem.InitBase(name + "_Label", path, groupingKeys, name);
                labelItem.InitSetupValue(field =>
                {
                    field.Value = txt;
                    label = field;
                });
                yield return labelItem;

                IField<bool> enabled = null;
                DataFeedAction button = new DataFeedAction();
                button.InitBase(name + "_Button", path, groupingKeys, $"Save '{name}'");
                // Only captures the enabled field and does not set its initial value, unlike the
                // entity feed.
                button.InitEnabled(field => enabled = field);
                button.InitAction(
                    handler =>
                    {
                        handler.Slot.GetComponent<FrooxEngine.UIX.Button>().LocalPressed +=
                            delegate (IButton _, ButtonEventData _)
                            {
                                label.Value = GetStatusText(SaveState.Saving);
                                enabled.Value = false;

                                // The same callback pattern as the entity feed applies: the label
                                // shows Saving and the button stays disabled until OnSaved runs.
                                Plugin.SaveWorkspaceLocally(space, OnSaved);

                                void OnSaved()
                                {
                                    label.Value = GetStatusText(SaveState.Saved);
                                    enabled.Value = true;
                                }
                            };
                    });
                yield return button;
            }
        }
    }
}
