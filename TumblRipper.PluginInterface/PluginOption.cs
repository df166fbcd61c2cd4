namespace TumblRipper.PluginInterface
{
    /// <summary>
    /// One entry of a plugin's control panel.
    /// </summary>
    public abstract class PluginOption
    {
        public string Label { get; set; }

        /// <summary>
        /// Help shown beside the control; none when null.
        /// </summary>
        public string ToolTip { get; set; }

        protected PluginOption(string label)
        {
            Label = label;
        }
    }

    public class PluginOptionText : PluginOption
    {
        public string Value { get; set; }

        public PluginOptionText(string label, string value) : base(label)
        {
            Value = value;
        }
    }

    public class PluginOptionBoolean : PluginOption
    {
        public bool Value { get; set; }

        public PluginOptionBoolean(string label, bool value) : base(label)
        {
            Value = value;
        }
    }
}
