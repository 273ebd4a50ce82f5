namespace Obrivan.UIComposition.ToolBars
{
    /// <summary>
    /// Content of a toolbar button: a name and the image paths for its states (disabled, mouse
    /// over, pressed); a state without its own image shows Icon.
    /// </summary>
    public class ButtonContent
    {
        public string Name { get; set; }

        public string Icon { get; set; }

        public string OffIcon { get; set; }

        public string OverIcon { get; set; }

        public string PressedIcon { get; set; }
    }
}
