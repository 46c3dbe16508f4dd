using Vintagestory.API.Client;

namespace MinimalCompass;

/// <summary>
/// The line under the compass strip naming the focused waypoint and its distance.
/// </summary>
public class CompassText : HudElement
{
    private int    topMargin;
    private float  textSize;
    private string text = "";

    public CompassText(ICoreClientAPI capi, int verticalOffset, float textSize) : base(capi)
    {
        this.topMargin = verticalOffset;
        this.textSize  = textSize;
        Compose();
    }

    private void Compose()
    {
        ElementBounds textBounds = ElementBounds.Fixed(EnumDialogArea.CenterTop, 0, topMargin, 400, textSize * 1.5);
        SingleComposer = capi.Gui.CreateCompo("minimalcompass-text", textBounds)
            .AddDynamicText(text, CairoFont.WhiteSmallText().WithFontSize(textSize), textBounds, "text")
            .Compose();
    }

    public void SetText(string value)
    {
        if (value == text)
        {
            return;
        }
        text = value;
        SingleComposer.GetDynamicText("text").SetNewText(value);
    }

    public void Clear()
    {
        SetText("");
    }

    /// <summary>
    /// The text sits right under the strip, whose height grows with the icon scale.
    /// </summary>
    public void SetTopMargin(int verticalOffset, float iconScale)
    {
        topMargin = verticalOffset + (int)(HudRenderer.stripHeight * iconScale);
        Compose();
    }

    public void SetTextSize(float size)
    {
        textSize = size;
        Compose();
    }
}
