// Stand-in for MaterialDesignThemes.Wpf's PackIcon and HintAssist (the package is not served here).
// PackIcon keeps the icon kind the app sets; HintAssist keeps the hint attached properties.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        AlertCircleOutline,
        Brain,
        ClockAlertOutline,
        Email,
        Help,
        MonitorOff,
        RunFast,
        Tv
    }

    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist));

        public static readonly DependencyProperty IsFloatingProperty =
            DependencyProperty.RegisterAttached("IsFloating", typeof(bool), typeof(HintAssist));

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);
        public static void SetIsFloating(DependencyObject element, bool value) => element.SetValue(IsFloatingProperty, value);
        public static bool GetIsFloating(DependencyObject element) => (bool)element.GetValue(IsFloatingProperty);
    }
}
