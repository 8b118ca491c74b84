using System.Windows;

namespace N_Remo.Utilities
{
    /// <summary>
    /// Whether a button changes its look under the mouse. RoundedButtonStyle in App.xaml reads it,
    /// and the Edit window switches it per button.
    /// </summary>
    public static class ButtonEffects
    {
        public static readonly DependencyProperty IsMouseOverEffectEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsMouseOverEffectEnabled",
                typeof(bool),
                typeof(ButtonEffects),
                new PropertyMetadata(false));

        public static bool GetIsMouseOverEffectEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(IsMouseOverEffectEnabledProperty);
        }

        public static void SetIsMouseOverEffectEnabled(DependencyObject element, bool value)
        {
            element.SetValue(IsMouseOverEffectEnabledProperty, value);
        }
    }
}
