/*
 * Builds a WPF settings panel from the options a plugin returns for a settings string, and later
 * copies the edited values back into those same option objects. The constructor fetches the option
 * dictionary and calls CreatePanelFromPlugin. Each typed getControl overload registers its input
 * control in _pluginConfigPanel under the option key. readSettingsFromPanel, also reached through
 * PluginSettings, looks controls up by those keys, so the panel must be built first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using TumblRipper.PluginInterface;

namespace TumblRipper.Windows
{
    /// <summary>
    /// I am a class containing all methods responsible for dynamicly creating a control panel from a plugin. (please see plugin skeleton)
    /// also responsible for reading current configuration from controls.
    /// 
    /// use the PluginSettings to retrieve the updated plugin settings
    /// </summary>
    public class PluginSettingsPanelController
    {
        /// <summary>
        /// Maps each option key to its CheckBox or TextBox. Dictionary.Add throws on a repeated
        /// key, so CreatePanelFromPlugin can run only once per instance, and the constructor
        /// already runs it.
        /// </summary>
        private Dictionary<string, FrameworkElement> _pluginConfigPanel { get; set; }
        private Dictionary<string, PluginOption> _pluginSettings;
        public UserControl UserControlPanel { get; set; }

        public Dictionary<string, PluginOption> PluginSettings
        {
            // Each read copies the current control values into the options and returns the same
            // dictionary, not a snapshot.
            get { return readSettingsFromPanel(UserControlPanel); }
        }

        private ITrPlugin plugin;

        public PluginSettingsPanelController(ITrPlugin plugin, string settings)
        {
            _pluginSettings = plugin.GetControlPanel(settings);
            _pluginConfigPanel = new Dictionary<string, FrameworkElement>();
            UserControlPanel = CreatePanelFromPlugin();
        }

        public UserControl CreatePanelFromPlugin()
        {
            UserControl uc = new UserControl();
            StackPanel panel = new StackPanel();
            foreach (var option in _pluginSettings)
            {
                panel.Children.Add(getControl(option.Key, option.Value));
            }
            uc.Content = panel;
            return uc;
        }

        /// <summary>
        /// Chooses the typed overload by the option's runtime type; an option of any other type
        /// yields null.
        /// </summary>
        private UIElement getControl(string Key, PluginOption value)
        {
            if (value is PluginOptionBoolean)
            {
                return getControl(Key, value as PluginOptionBoolean);
            }
            if (value is PluginOptionText)
            {
                return getControl(Key, value as PluginOptionText);
            }
            return null;
        }

        /// <summary>
        /// Writes in place: a checkbox sets a boolean option's Value and a text box sets a text
        /// option's Value. The returned dictionary is the one the controller holds, so earlier
        /// results see the change too.
        /// </summary>
        public Dictionary<string, PluginOption> readSettingsFromPanel(UserControl uc)
        {
            foreach (var option in _pluginSettings)
            {
                var uiControl = _pluginConfigPanel[option.Key];
                if (uiControl is CheckBox)
                {
                    (option.Value as PluginOptionBoolean).Value = (uiControl as CheckBox).IsChecked.Value;
                }
                if (uiControl is TextBox)
                {
                    (option.Value as PluginOptionText).Value = (uiControl as TextBox).Text;
                }
            }
            return _pluginSettings;
        }



        public FrameworkElement getControl(string Key, PluginOptionText text)
        {
            StackPanel panel = new StackPanel();
            TextBox txt = new TextBox();
            txt.Text = text.Value;
            // The key serves as the control's Name and as its lookup key; the label sits above the
            // box in a vertical stack.
            txt.Name = Key;
            _pluginConfigPanel.Add(Key, txt);
            TextBlock lbl = new TextBlock();
            lbl.Text = text.Label;
            panel.Children.Add(lbl);
            panel.Children.Add(txt);
            return panel;
        }

        public FrameworkElement getControl(string Key, PluginOptionBoolean b)
        {
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;


            CheckBox chk = new CheckBox()
            {
                Content = b.Label,
                Name = Key,
                IsChecked = b.Value
            };
            _pluginConfigPanel.Add(Key, chk);

            panel.Children.Add(chk);


            // A help icon follows the checkbox only when the option has a tooltip. The icon is not
            // stored in _pluginConfigPanel, so reading ignores it.
            if (b.ToolTip != null)
            {
                PackIcon icon = new PackIcon()
                {
                    Kind = PackIconKind.HelpCircleOutline,
                    ToolTip = b.ToolTip,
                    Margin = new Thickness(5, 0, 0, 0),
                    Background = new SolidColorBrush() {Color = Colors.Transparent}
                };

                panel.Children.Add(icon);
            }

            return panel;
        }
    }
}
