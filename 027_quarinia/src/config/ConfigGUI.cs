/*
 * Builds a tabbed settings dialog with one tab per config type, and edits a private working copy
 * of each config rather than the manager's instances. Each tab is drawn from its type's schema as
 * one row per property: a float gets a 0–100 slider mapped onto its range, an int gets a slider
 * over its own range, and a bool gets a switch. Every change writes into the working copy and
 * calls that type's callback at once, so effects show live, while Save is only called when the
 * dialog closes. Switching tabs rebuilds the whole composer through SetupGui, which composes first
 * and then pushes values into the controls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace quarinia.config;

public class ConfigGUI : GuiDialog
{
    public override string? ToggleKeyCombinationCode => null;
    public override bool DisableMouseGrab => true;

    private static readonly double dialogWidth     = 440;
    private static readonly double labelWidth      = 160;
    private static readonly double controlWidth    = 185;
    private static readonly double tabButtonHeight = 28;
    private static readonly double tabButtonsOffsetX = 160;
    private static readonly double rowHeight       = 24;
    private static readonly double rowGap          = 14;
    private static readonly double headerHeight    = 28;
    private static readonly double pad              = GuiStyle.ElementToDialogPadding;
    private static readonly double labelX            = pad;
    /// <summary>
    /// Content starts below the tab strip: the header sits at this Y, and the first row sits
    /// headerHeight + 16 below it.
    /// </summary>
    private static readonly double contentStartY     = pad + tabButtonHeight;
    /// <summary>
    /// Columns run left to right as label, an 8-unit gap, the slider, a 6-unit gap and a 55-wide
    /// value readout.
    /// </summary>
    private static readonly double controlX          = pad + labelWidth + 8;
    private static readonly double valueX            = controlX + controlWidth + 6;

    private readonly QuariNiaConfigManager                configManager;
    private readonly List<Type>                            configTypes;
    private readonly Dictionary<Type, Action<IQuariNiaConfig>> callbacks;
    /// <summary>
    /// Holds one editable copy per config type, filled by CloneConfig. All controls write here, and
    /// TryClose saves these copies.
    /// </summary>
    private readonly Dictionary<Type, IQuariNiaConfig>    workingCopies = new();
    private int currentTabIndex;
    /// <summary>
    /// Set while SetupGui restores the selected tab, so the tab handler ignores that selection
    /// instead of rebuilding again.
    /// </summary>
    private bool _settingTab = false;

    public ConfigGUI(
        ICoreClientAPI capi,
        QuariNiaConfigManager configManager,
        List<Type> configTypes,
        Dictionary<Type, Action<IQuariNiaConfig>> callbacks
    ) : base(capi)
    {
        this.configManager = configManager;
        this.configTypes   = configTypes;
        this.callbacks     = callbacks;

        foreach (Type type in configTypes)
        {
            // The copies must exist before SetupGui, because building the first tab reads them.
            workingCopies[type] = CloneConfig(type);
        }

        SetupGui();
    }

    public void UpdateValues(Type type, IQuariNiaConfig newConfig)
    {
        // The given instance is stored as is. Before the dialog is composed, only the stored copy
        // changes.
        workingCopies[type] = newConfig;
        if (SingleComposer != null)
            RefreshControls(type, newConfig);
    }

    public override bool TryClose()
    {
        // Every tab is saved, not only the visible one, and each callback gets the final working
        // copy before the base close runs.
        foreach (Type type in configTypes)
        {
            configManager.Save(type, workingCopies[type]);
            if (callbacks.TryGetValue(type, out var callback))
                callback(workingCopies[type]);
        }

        return base.TryClose();
    }

    /// <summary>
    /// Rebuilds the whole dialog for the tab at currentTabIndex, and the height follows the row
    /// count. Each row takes rowHeight + rowGap = 38 units. With three settings, the rows sit at
    /// start, start+38 and start+76, rowY ends at start+114, and the height is pad + start + 114 +
    /// pad.
    /// </summary>
    private void SetupGui()
    {
        Type activeType = configTypes[currentTabIndex];
        List<ConfigDefinition> schema = ConfigSchema.Get(activeType);

        Dictionary<string, double> rowPositions = new();
        double rowY = contentStartY + headerHeight + 16;
        foreach (ConfigDefinition def in schema)
        {
            rowPositions[def.Property.Name] = rowY;
            rowY += rowHeight + rowGap;
        }

        double dialogHeight = pad + rowY + pad;

        ElementBounds mainBounds = ElementBounds.Fixed(0, 0, dialogWidth + pad * 2, dialogHeight);
        // Shares the main bounds' origin, shifted right by tabButtonsOffsetX and down 6. Its width
        // shrinks by the same offset, so its right edge meets the dialog's.
        ElementBounds tabBar     = mainBounds.FlatCopy()
            .WithFixedHeight(tabButtonHeight)
            .WithFixedWidth(dialogWidth + pad * 2 - tabButtonsOffsetX)
            .WithFixedOffset(tabButtonsOffsetX, 6);
        GuiComposer compo = capi.Gui.CreateCompo("quariniaconfiggui", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle))
            .AddShadedDialogBG(mainBounds)
            .AddDialogTitleBar("XV Shaders Config", () => TryClose());

        GuiTab[] tabs = new GuiTab[configTypes.Count];
        for (int i = 0; i < configTypes.Count; i++)
        {
            tabs[i] = new GuiTab
            {
                Name    = GetDisplayName(configTypes[i]),
                DataInt = i,
            };
        }

        compo.AddHorizontalTabs(tabs, tabBar,
            (selected) =>
            {
                if (_settingTab) return;
                currentTabIndex = selected;
                // Recomposes from scratch for the new type. The working copies survive, so edits
                // made on the previous tab are kept.
                SetupGui();
            },
            CairoFont.SmallButtonText(EnumButtonStyle.Normal).WithFontSize(12),
            CairoFont.ButtonPressedText().WithFontSize(12),
            "tabs");

        double headerY = contentStartY;

        compo.AddStaticText(GetDisplayName(activeType), CairoFont.WhiteSmallText(),
            ElementBounds.Fixed(labelX, headerY, dialogWidth, headerHeight));

        IQuariNiaConfig current = workingCopies[activeType];

        foreach (ConfigDefinition def in schema)
        {
            double rowYOffset = rowPositions[def.Property.Name];
            // The label carries the property's Comment as hover text over the same bounds.
            compo.AddHoverText(
                compo.AddStaticText(def.DisplayName, CairoFont.WhiteSmallText(),
                    ElementBounds.Fixed(labelX, rowYOffset, labelWidth, rowHeight)),
                def.Comment, CairoFont.WhiteSmallText(), 250,
                ElementBounds.Fixed(labelX, rowYOffset, labelWidth, rowHeight));
            AddControl(compo, def, current, rowYOffset, activeType);
        }

        // Controls can only be looked up by key after Compose, which is why their values are set
        // in InitControls afterwards rather than when they are added.
        SingleComposer = compo.Compose(true);

        _settingTab = true;
        SingleComposer.GetHorizontalTabs("tabs")?.SetValue(currentTabIndex, true);
        _settingTab = false;

        InitControls(schema, current, activeType);
    }

    /// <summary>
    /// Keys combine the config type name and the property name, so equal property names in
    /// different types do not collide. They must match the keys built in InitControls and
    /// RefreshControls. Properties of other types get only their label.
    /// </summary>
    private void AddControl(GuiComposer composer, ConfigDefinition def, IQuariNiaConfig config, double rowY, Type configType)
    {
        string key       = def.Property.Name;
        string controlKey    = $"slider-{configType.Name}-{key}";
        string textKey       = $"text-{configType.Name}-{key}";
        string switchKey     = $"switch-{configType.Name}-{key}";

        if (def.ValueType == typeof(float))
        {
            float v    = (float)def.Property.GetValue(config)!;
            float min  = def.Min ?? 0f;
            float max  = def.Max ?? 1f;
            float span = max - min;

            composer.AddSlider(
                new ActionConsumable<int>(newValue =>
                {
                    // Slider positions 0–100 map linearly onto Min..Max, which default to 0..1.
                    // With Min 0.5 and Max 2.5, position 25 gives 0.5 + 0.25 × 2 = 1.0. A span at
                    // or below float.Epsilon makes every position give Min.
                    float actualValue = span > float.Epsilon ? min + newValue / 100f * span : min;
                    // The working copy is looked up at change time, so an instance swapped in by
                    // UpdateValues receives the edit.
                    def.Property.SetValue(workingCopies[configType], actualValue);
                    if (callbacks.TryGetValue(configType, out var cb)) cb(workingCopies[configType]);
                    SingleComposer?.GetDynamicText(textKey)?.SetNewText(FormatFloat(actualValue));
                    return true;
                }),
                ElementBounds.Fixed(controlX, rowY, controlWidth, rowHeight),
                controlKey);
            composer.AddDynamicText(FormatFloat(v), CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(valueX, rowY, 55, rowHeight), textKey);
        }
        else if (def.ValueType == typeof(int))
        {
            int v = (int)def.Property.GetValue(config)!;

            composer.AddSlider(
                new ActionConsumable<int>(newValue =>
                {
                    // The position is written unchanged, because InitControls gives this slider
                    // the property's own Min..Max range.
                    def.Property.SetValue(workingCopies[configType], newValue);
                    if (callbacks.TryGetValue(configType, out var cb)) cb(workingCopies[configType]);
                    SingleComposer?.GetDynamicText(textKey)?.SetNewText(newValue.ToString());
                    return true;
                }),
                ElementBounds.Fixed(controlX, rowY, controlWidth, rowHeight),
                controlKey);
            composer.AddDynamicText(v.ToString(), CairoFont.WhiteSmallText(),
                ElementBounds.Fixed(valueX, rowY, 55, rowHeight), textKey);
        }
        else if (def.ValueType == typeof(bool))
        {
            composer.AddSwitch(
                on =>
                {
                    // A switch has no readout; it only writes the value and notifies the callback.
                    def.Property.SetValue(workingCopies[configType], on);
                    if (callbacks.TryGetValue(configType, out var cb)) cb(workingCopies[configType]);
                },
                ElementBounds.Fixed(controlX, rowY, rowHeight, rowHeight),
                switchKey, rowHeight, 4
            );
        }
    }

    /// <summary>
    /// Sets slider ranges, positions and tooltips, and switch states, for the freshly composed tab
    /// from the given config.
    /// </summary>
    private void InitControls(List<ConfigDefinition> schema, IQuariNiaConfig config, Type type)
    {
        foreach (ConfigDefinition def in schema)
        {
            string controlKey = $"slider-{type.Name}-{def.Property.Name}";
            string switchKey      = $"switch-{type.Name}-{def.Property.Name}";

            if (def.ValueType == typeof(float))
            {
                float min  = def.Min ?? 0f;
                float max  = def.Max ?? 1f;
                float span = max - min;
                float value = (float)def.Property.GetValue(config)!;
                // This reverses the slider mapping: 1.0 with Min 0.5 and Max 2.5 gives (1.0 − 0.5)
                // / 2 × 100 = 25. Rounding snaps a value to the nearest hundredth of the span.
                int normalizedValue = span > float.Epsilon ? (int)Math.Round((value - min) / span * 100f) : 0;

                var slider = SingleComposer.GetSlider(controlKey);
                if (slider != null)
                {
                    slider.SetValues(normalizedValue, 0, 100, 1);
                    // The tooltip and resting text show the real value, not the 0–100 position.
                    slider.OnSliderTooltip = slider.OnSliderRestingText = v => FormatFloat(span > float.Epsilon ? min + v / 100f * span : min);
                }
            }
            else if (def.ValueType == typeof(int))
            {
                int value = (int)def.Property.GetValue(config)!;
                int min   = (int)(def.Min ?? 0);
                // Without a Range attribute, int sliders run from 0 to 10, the same defaults
                // RefreshControls uses.
                int max   = (int)(def.Max ?? 10);

                var slider = SingleComposer.GetSlider(controlKey);
                if (slider != null)
                {
                    slider.SetValues(value, min, max, 1);
                    slider.OnSliderTooltip = slider.OnSliderRestingText = v => v.ToString();
                }
            }
            else if (def.ValueType == typeof(bool))
            {
                var switchElement = SingleComposer.GetSwitch(switchKey);
                switchElement?.SetValue((bool)def.Property.GetValue(config)!);
            }
        }
    }

    private void RefreshControls(Type type, IQuariNiaConfig config)
    {
        // Uses the same keys and mapping as InitControls, and also rewrites the text readouts.
        // Every lookup is null-checked.
        foreach (ConfigDefinition def in ConfigSchema.Get(type))
        {
            string key = $"slider-{type.Name}-{def.Property.Name}";
            string textKey = $"text-{type.Name}-{def.Property.Name}";
            string switchKey = $"switch-{type.Name}-{def.Property.Name}";
            object? value = def.Property.GetValue(config);

            if (def.ValueType == typeof(float))
            {
                float v = (float)value!;
                float min  = def.Min ?? 0f;
                float span = (def.Max ?? 1f) - min;
                int normalizedValue = span > float.Epsilon ? (int)Math.Round((v - min) / span * 100f) : 0;
                SingleComposer?.GetSlider(key)?.SetValues(normalizedValue, 0, 100, 1);
                SingleComposer?.GetDynamicText(textKey)?.SetNewText(FormatFloat(v));
            }
            else if (def.ValueType == typeof(int))
            {
                int v = (int)value!;
                int min = (int)(def.Min ?? 0);
                int max = (int)(def.Max ?? 10);
                SingleComposer?.GetSlider(key)?.SetValues(v, min, max, 1);
                SingleComposer?.GetDynamicText(textKey)?.SetNewText(v.ToString());
            }
            else if (def.ValueType == typeof(bool))
            {
                bool v = (bool)value!;
                SingleComposer?.GetSwitch(switchKey)?.SetValue(v);
            }
        }
    }

    private IQuariNiaConfig CloneConfig(Type type)
    {
        IQuariNiaConfig source = configManager.Get(type);
        // Uses the parameterless constructor, so properties outside the schema keep their
        // constructor defaults. configManager.Get throws if the type is not registered.
        IQuariNiaConfig copy   = (IQuariNiaConfig)Activator.CreateInstance(type)!;
        foreach (ConfigDefinition def in ConfigSchema.Get(type))
        {
            def.Property.SetValue(copy, def.Property.GetValue(source));
        }

        return copy;
    }

    private static string GetDisplayName(Type configType)
    {
        // Reads an optional public static string field named DisplayName, and falls back to the
        // bare type name.
        string? name = configType.GetField("DisplayName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;
        return name ?? configType.Name;
    }

    /// <summary>
    /// Two decimals in the current culture, unlike the invariant format the file writer uses.
    /// </summary>
    private static string FormatFloat(float v) => v.ToString("F2");
}
