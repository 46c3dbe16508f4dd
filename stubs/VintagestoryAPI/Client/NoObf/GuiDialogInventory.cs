// Stand-in for the game client's inventory dialog: the survival view, or in creative mode the item
// grid with its two tab columns ("verticalTabs" left, "verticalTabsR" right).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public class GuiDialogInventory : GuiDialog
    {
        /// <summary>The creative tab names of both columns, read from game:config/creativetabs.json.</summary>
        public class CreativeTabsConfig
        {
            public string[] Left = new string[0];
            public string[] Right = new string[0];
        }

        const string TabsAsset = "game:config/creativetabs.json";
        GuiComposer creativeInvDialog;
        GuiComposer survivalInvDialog;
        int currentTabIndex;
        CreativeTabsConfig tabNames;

        public GuiDialogInventory(ICoreClientAPI capi) : base(capi)
        {
            tabNames = capi.Assets.TryGet(new AssetLocation(TabsAsset))?.ToObject<CreativeTabsConfig>() ?? new CreativeTabsConfig();
        }

        public override string ToggleKeyCombinationCode => "inventorydialog";

        public string CurrentTabName => AllTabNames.ElementAtOrDefault(currentTabIndex);

        public override void OnGuiOpened() => ComposeGui(true);

        public override void OnGuiClosed() => base.OnGuiClosed();

        public override bool OnKeyCombinationToggle(KeyCombination viaKeyComb) => base.OnKeyCombinationToggle(viaKeyComb);

        public override bool CaptureAllInputs() => base.CaptureAllInputs();

        // The right column's click handler is a closure over this dialog and a local, so the compiler
        // makes the class GuiDialogInventory+<>c__DisplayClass16_0 with a field <>4__this. The 16 is
        // ComposeCreativeInvDialog's place among the members: add no member above it.
        void ComposeGui(bool firstBuild)
        {
            if (capi.World.Player.WorldData.CurrentGameMode == EnumGameMode.Creative) ComposeCreativeInvDialog();
            else ComposeSurvivalInvDialog();
        }

        /// <summary>
        /// The item grid with the left and right tab columns. A tab's DataInt is its index in both
        /// columns together; the right column's handler adds the left column's length to the index.
        /// </summary>
        void ComposeCreativeInvDialog()
        {
            survivalInvDialog?.Dispose();
            Composers.Remove("maininventory");
            survivalInvDialog = null;
            int leftCount = tabNames.Left.Length;
            var leftTabs = tabNames.Left.Select((name, i) => new GuiTab { Name = name, DataInt = i }).ToArray();
            var rightTabs = tabNames.Right.Select((name, i) => new GuiTab { Name = name, DataInt = leftCount + i }).ToArray();

            var dialogBounds = ElementBounds.Fixed(300, 100, 500, 560);
            creativeInvDialog?.Dispose();
            creativeInvDialog = capi.Gui.CreateCompo("inventory-creative", dialogBounds)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddStaticElement(new GuiElementStatic(capi, ElementBounds.Fixed(20, 40, 460, 500), () => "item grid of tab \"" + CurrentTabName + "\""))
                .AddVerticalTabs(leftTabs, ElementBounds.Fixed(-130, 40, 130, 520), OnTabClicked, "verticalTabs")
                .AddVerticalTabs(rightTabs, ElementBounds.Fixed(500, 40, 130, 520), (index, tab) => OnTabClicked(leftCount + index, tab), "verticalTabsR");
            creativeInvDialog.Compose();
            Composers["maininventory"] = creativeInvDialog;
            SelectCurrentTab();
        }

        void ComposeSurvivalInvDialog()
        {
            creativeInvDialog?.Dispose();
            Composers.Remove("maininventory");
            creativeInvDialog = null;
            survivalInvDialog = capi.Gui.CreateCompo("inventory-backpack", ElementBounds.Fixed(300, 100, 500, 300))
                .AddShadedDialogBG(ElementBounds.Fill);
            survivalInvDialog.Compose();
            Composers["maininventory"] = survivalInvDialog;
        }

        /// <summary>Shows the clicked tab's items; index counts both columns, left first.</summary>
        void OnTabClicked(int index, GuiTab tab)
        {
            currentTabIndex = index;
            SelectCurrentTab();
        }

        /// <summary>Marks the current tab in its column, without calling the click handler again.</summary>
        void SelectCurrentTab()
        {
            int leftCount = tabNames.Left.Length;
            var left = creativeInvDialog?.GetVerticalTab("verticalTabs");
            var right = creativeInvDialog?.GetVerticalTab("verticalTabsR");
            if (currentTabIndex < leftCount)
            {
                left?.SetValue(currentTabIndex, false);
                right?.SetValue(-1, false);
            }
            else
            {
                left?.SetValue(-1, false);
                right?.SetValue(currentTabIndex - leftCount, false);
            }
        }

        IEnumerable<string> AllTabNames => tabNames.Left.Concat(tabNames.Right);
    }
}
